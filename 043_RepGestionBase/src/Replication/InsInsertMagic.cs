namespace RepGestionBase.Replication
{
    /// <summary>
    /// INSERT dont les champs peuvent être des MagicField (clés de lignes insérées dans le lot).
    /// </summary>
    public class InsInsertMagic : InstructionInsert
    {
        public InsInsertMagic(string Table, params Field[] Fields)
            : base(Table, Fields)
        {
        }
    }
}

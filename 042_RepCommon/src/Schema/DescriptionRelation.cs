namespace RepCommon
{
    /// <summary>
    /// Une clé étrangère vue d'une table : ForeignTable est l'autre table (la fille pour une relation descendante,
    /// la mère pour une montante), ForeignIndex les positions de ses colonnes de la clé dans ses Champs,
    /// TypeDelete l'action à la suppression de la ligne mère.
    /// </summary>
    public class DescriptionRelation
    {
        public string ForeignTable;
        public int[] ForeignIndex;
        public ActionRule TypeDelete;

        public DescriptionRelation(string ForeignTable, int[] ForeignIndex, ActionRule TypeDelete)
        {
            this.ForeignTable = ForeignTable;
            this.ForeignIndex = ForeignIndex;
            this.TypeDelete = TypeDelete;
        }

        public override string ToString()
        {
            return ForeignTable;
        }
    }
}

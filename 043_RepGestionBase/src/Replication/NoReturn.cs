namespace RepGestionBase.Replication
{
    /// <summary>
    /// Clé interne reçue par une ligne insérée : sa table, sa clé, l'instruction qui l'a insérée.
    /// </summary>
    public class NoReturn
    {
        public string NomTable;
        public string No_Interne;
        public long IdInsttruction;
        public object Tag;

        public NoReturn()
        {
        }

        public NoReturn(string NomTable, string No_Interne, long IdInsttruction)
        {
            this.NomTable = NomTable;
            this.No_Interne = No_Interne;
            this.IdInsttruction = IdInsttruction;
            this.Tag = No_Interne;
        }

        public override string ToString()
        {
            return NomTable + " " + No_Interne;
        }
    }
}

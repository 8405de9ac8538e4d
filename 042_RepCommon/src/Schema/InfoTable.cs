namespace RepCommon
{
    /// <summary>
    /// Une table ou une vue du schéma et ses champs.
    /// </summary>
    public class InfoTable
    {
        public string Table;
        public TypeTable TypeTable;
        public readonly DescriptionChamps Champs = new DescriptionChamps();

        public InfoTable(string Table, TypeTable TypeTable)
        {
            this.Table = Table;
            this.TypeTable = TypeTable;
        }

        public string Name
        {
            get { return Table; }
        }

        public override string ToString()
        {
            return Table;
        }
    }
}

namespace RepMetier
{
    /// <summary>
    /// Condition SQL de chargement d'une table d'un objet métier (Table : son nom ou son alias), avec un tri si donné.
    /// </summary>
    public class ChampWhere
    {
        public readonly string Table;
        public readonly string Where;
        public readonly string OrderBy;
        public readonly string Jointure;

        public ChampWhere(string Table, string Where, string OrderBy = "", string Jointure = "")
        {
            this.Table = Table;
            this.Where = Where;
            this.OrderBy = OrderBy;
            this.Jointure = Jointure;
        }
    }
}

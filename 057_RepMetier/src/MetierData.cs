namespace RepMetier
{
    /// <summary>
    /// Vue typée d'une ligne d'un objet métier : ses propriétés lisent et écrivent les colonnes de _Table.
    /// </summary>
    public abstract class MetierData
    {
        protected readonly TClassTable _Table;

        protected MetierData(TClassTable Table)
        {
            _Table = Table;
        }

        public TClassTable ClassTable
        {
            get { return _Table; }
        }
    }
}

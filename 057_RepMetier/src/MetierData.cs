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

        /// <summary>Deux vues de la même ligne sont égales (les recherches rendent chaque fois une vue neuve).</summary>
        public override bool Equals(object obj)
        {
            MetierData Autre = obj as MetierData;
            return Autre != null && ReferenceEquals(Autre._Table, _Table);
        }

        public override int GetHashCode()
        {
            return _Table == null ? 0 : _Table.GetHashCode();
        }
    }
}

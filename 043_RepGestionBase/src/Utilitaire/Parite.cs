namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Parités en cours de la monnaie d'un magasin (1) et de sa double monnaie (2), avec leurs options (flag : 1,
    /// parité inversée). Sans parité (valeur nulle), la monnaie vaut 1.
    /// </summary>
    public class Parite
    {
        public const int FlagInverse = 1;

        public decimal Parite1 = 1;
        public int Flag1;
        public decimal Parite2;
        public int Flag2;

        public Parite()
        {
        }

        public Parite(decimal Parite1, int Flag1, decimal Parite2, int Flag2)
        {
            this.Parite1 = Parite1 == 0 ? 1 : Parite1;
            this.Flag1 = Flag1;
            this.Parite2 = Parite2;
            this.Flag2 = Flag2;
        }

        private static decimal _Taux(decimal Parite, int Flag)
        {
            return (Flag & FlagInverse) != 0 ? 1 / Parite : Parite;
        }

        /// <summary>
        /// Valeur d'une unité de la monnaie du magasin en double monnaie ; 0 quand le magasin n'a pas de double
        /// monnaie en cours.
        /// </summary>
        public decimal CalculParite1
        {
            get { return Parite2 == 0 ? 0 : _Taux(Parite1, Flag1) / _Taux(Parite2, Flag2); }
        }
    }
}

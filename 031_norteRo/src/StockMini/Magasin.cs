namespace norteRo.StockMini
{
    /// <summary>
    /// Magasin du stock d'alerte : actif en réception (ActifR) et en émission (ActifE) de transferts.
    /// </summary>
    public class Magasin
    {
        public string FormattedName { get; set; }
        public bool ActifR { get; set; }
        public bool ActifE { get; set; }
    }
}

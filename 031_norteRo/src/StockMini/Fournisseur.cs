namespace norteRo.StockMini
{
    /// <summary>
    /// Fournisseur retenu (Actif) ou non pour le stock d'alerte.
    /// </summary>
    public class Fournisseur
    {
        public string Nom { get; set; }
        public bool Actif { get; set; }
    }
}

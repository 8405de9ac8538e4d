namespace Ventes
{
    /// <summary>Numéros d'erreur de l'écran de vente (UEG_Exception).</summary>
    public enum Erreur
    {
        /// <summary>Le paramétrage de la carte pré-payée n'est pas chargé.</summary>
        ErreurParamCarteUnknown = 16777363,
    }
}

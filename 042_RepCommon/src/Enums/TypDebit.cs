namespace RepCommon
{
    /// <summary>Nature d'un débit ouvert à l'écran de vente : VTE, vente ; VTI, débit en cours de saisie suivi par le poste (GestionVte.CMain).</summary>
    public enum TypDebit
    {
        VTE = 0,
        VTI = 1,
    }
}

/*
 * Codes for the status of a sale line, stored as an int in detvte.statutvte; most codes have
 * several alias names.
 */
namespace RepCommon
{
    /// <summary>
    /// Statut d'une ligne de vente (colonne detvte.statutvte).
    /// </summary>
    public enum StatutVte
    {
        /// <summary>
        /// Seven names share 0, so turning the value 0 back into a name may give any of them.
        /// Compare values, not names.
        /// </summary>
        VenteNormale = 0,
        Normal = VenteNormale,
        SA_Normal = VenteNormale,
        INCONNUE = VenteNormale,
        Vente = VenteNormale,
        Caisse = VenteNormale,
        NONE = VenteNormale,
        VentePromo = 1,
        Promo = VentePromo,
        Remise = VentePromo,
        SOLDE = 2,
        Solde = SOLDE,
        DEBUT_SOLDE = 3,
        FIN_SOLDE = 4,
        VenteCadeaux = 5,
        VTE_POINT = VenteCadeaux,
        Gratuit = VenteCadeaux,
        CASSE = 6,
        MarqueSol = 7,
        MarqueSOL3 = 8,
        MarqueUnivers = 9
    }
}

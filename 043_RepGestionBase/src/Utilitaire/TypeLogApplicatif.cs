/*
 * Numeric codes for the type column of the application log, one member per kind of activity,
 * numbered 0 to 17 with no gap.
 */
namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Nature d'un journal applicatif (colonne type de logapplicatif).
    /// </summary>
    public enum TypeLogApplicatif
    {
        /// <summary>
        /// The column holds these numbers, so renumbering a member changes which existing rows it
        /// matches.
        /// </summary>
        Debit = 0,
        GestionJournee = 1,
        AcquisitionLog = 2,
        MiseAJour = 3,
        Mouvement = 4,
        Transfert = 5,
        Liaison = 6,
        Facturation = 7,
        InvRec = 8,
        InvRet = 9,
        InvTra = 10,
        InventaireBarCode = 11,
        RemiseArriere = 12,
        ReplicationsClientMods = 13,
        ReTaillagePhotos = 14,
        IPeage = 15,
        TacheCron = 16,
        PREP_IMPRESSION = 17
    }
}

namespace logger
{
    /// <summary>
    /// Numéros des erreurs codées (UEG_Exception) levées par les objets métier : le texte affiché est
    /// « Erreur n°0x........ » suivi des arguments. Les numéros sont groupés par partie (0x036..... ventes NF525,
    /// 0x027..... export comptable).
    /// </summary>
    public static class Erreurs
    {
        /// <summary>La caisse d'une journée de vente enregistrée ne peut changer.</summary>
        public const int EntVte_ChangeCaisse = 0x03600001;
        /// <summary>Le compteur d'ouvertures du tiroir du poste est introuvable.</summary>
        public const int JourneeVente_CptTiroir = 0x03600002;
        /// <summary>Le groupe de taxe n'est pas chargé pour la journée.</summary>
        public const int JourneeVente_LoadTaxeErreur = 0x03600003;

        public enum ErreurCompta
        {
            /// <summary>Compte comptable manquant ou invalide.</summary>
            ERR_COMPTABLE = 0x02700001
        }
    }
}

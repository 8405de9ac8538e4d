namespace RepCommon
{
    /// <summary>
    /// Type d'un bon (colonne bon.type_bon).
    /// </summary>
    public enum TType_Bon
    {
        AVOIR = 0,
        ebAvoir = AVOIR,
        ttbAvoir = AVOIR,
        BonCadeau = 1,
        CHEQUE_CADEAU = BonCadeau,
        Avance = 2,
        ebAcompte_Client = Avance,
        ebArrhes_Client = 3,
        Retenue = 4,
        SurPlus = 5,
        Valeur_escompte = 6,
        Moyen_Paiement = 7,
        Reduction = 8,
        COUPON = Reduction,
        // Bon de fidélité du partenaire reçu en règlement (022 TachePririfen ; 029 les crée en Reduction).
        DemiBon = Reduction,
        BonAval = 9,
        FACTURE = 10,
        MONNAIE = 11
    }
}

/*
 * Stock movement types stored in entmvt.type, numbered 0 to 11 with no gaps and no aliases. Each
 * member carries a French display label in a Description attribute, and the label can differ from
 * the member name.
 */
namespace RepCommon
{
    /// <summary>
    /// Type de mouvement de stock (colonne entmvt.type).
    /// </summary>
    public enum TypeMvt
    {
        [System.ComponentModel.Description("Réception")] Reception = 0,
        [System.ComponentModel.Description("Réception BL")] ReceptionBL = 1,
        [System.ComponentModel.Description("Réception code barres")] ReceptionCodeBarres = 2,
        [System.ComponentModel.Description("Achat réassort")] AchatReassort = 3,
        [System.ComponentModel.Description("Retour")] Retour = 4,
        [System.ComponentModel.Description("Invendu")] Invendu = 5,
        /// <summary>
        /// Inventaire_HC shows as "Inventaire", and value 7 adds the size-adjusted wording. Take
        /// display text from the Description, not from the name.
        /// </summary>
        [System.ComponentModel.Description("Inventaire")] Inventaire_HC = 6,
        [System.ComponentModel.Description("Inventaire ajusté par taille")] Inventaire_HC_AjusteTaille = 7,
        [System.ComponentModel.Description("Retour client interne")] RetourClient_Interne = 8,
        [System.ComponentModel.Description("Sortie hors vente")] SortiNonVente = 9,
        /// <summary>
        /// Only values 10 and 11 name transfers. A column value outside 0 to 11 still casts but has
        /// neither a member nor a label.
        /// </summary>
        [System.ComponentModel.Description("Transfert entrant")] TransfertEntre = 10,
        [System.ComponentModel.Description("Transfert de lot")] TransfertLotDest = 11
    }
}

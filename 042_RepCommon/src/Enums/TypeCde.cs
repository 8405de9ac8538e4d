namespace RepCommon
{
    /// <summary>
    /// Type de commande fournisseur (colonne entcde.type).
    /// </summary>
    public enum TypeCde
    {
        [System.ComponentModel.Description("Commande")] Commande = 0,
        [System.ComponentModel.Description("Réassort")] Reassort = 1,
        [System.ComponentModel.Description("Précommande")] PreCommande = 2
    }
}

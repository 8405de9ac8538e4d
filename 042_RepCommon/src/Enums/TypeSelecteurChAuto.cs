namespace RepCommon
{
    /// <summary>
    /// Type d'un sélecteur de chèque automatique (colonne selecteurchauto.type).
    /// </summary>
    public enum TypeSelecteurChAuto
    {
        Aucun = 0,
        Montant = 1,
        Pourcent = 2
    }
}

namespace RepCommon
{
    /// <summary>
    /// Unité de vente d'un modèle (colonne modele.unite) : à la pièce, ou au système métrique (poids,
    /// longueur, volume), la quantité étant alors gardée en sous-unités (TailleEnVente sous-unités font
    /// une unité de vente).
    /// </summary>
    public enum SystemeMetrique
    {
        Unite = 0,
        Unit = Unite,
        Piece = Unite,
        Aucun = Unite,
        SM_Unitaire = Unite,
        SM = 1
    }
}

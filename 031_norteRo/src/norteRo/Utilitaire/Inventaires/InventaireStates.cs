namespace norteRo.Utilitaire.Inventaires
{
    /// <summary>
    /// État d'un inventaire (colonne invent.state) : créé, en préparation (la préparation le met à 1
    /// en commençant), préparé (stock théorique calculé, saisie possible).
    /// </summary>
    public enum InventaireStates
    {
        Creation = 0,
        EnPreparation = 1,
        PreparationFini = 2
    }
}

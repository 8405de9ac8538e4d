namespace MelnoBex.Templates
{
    /// <summary>
    /// Modèles de boutons préréglés (VButtonTemplate).
    /// </summary>
    public enum VButtonTemplateType
    {
        OK,
        Cancel,
        Close,
        Apply,
        Add,
        Edition,
        Create,
        Modify,
        Delete,
        DeleteAll,
        Select,
        CronTab,
        See,
        Clone,
        Restauration,
        /// <summary>Bouton sans modèle : son texte et son image restent ceux donnés.</summary>
        Standard,
        /// <summary>Bouton sans modèle, comme Standard.</summary>
        Sexie = Standard,
        // Autres noms des modèles ci-dessus.
        Ok = OK,
        Valider = OK,
        Annuler = Cancel,
        Selectionner = Select
    }
}

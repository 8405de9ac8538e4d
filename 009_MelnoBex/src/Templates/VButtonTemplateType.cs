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
        /// <summary>Le bouton de validation d'une fenêtre de réglage (« &amp;Valider »).</summary>
        Standard = OK,
        /// <summary>Le bouton d'abandon d'une fenêtre de réglage (« &amp;Annuler »).</summary>
        Sexie = Cancel,
        // Autres noms des modèles ci-dessus.
        Ok = OK,
        Valider = OK,
        Annuler = Cancel,
        Selectionner = Select
    }
}

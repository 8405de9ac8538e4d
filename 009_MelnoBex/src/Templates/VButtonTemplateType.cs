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
        Restauration
    }
}

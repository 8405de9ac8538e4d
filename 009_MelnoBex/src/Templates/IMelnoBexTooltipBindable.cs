namespace MelnoBex.Templates
{
    /// <summary>
    /// Contrôle qui fournit lui-même le texte de sa bulle d'aide.
    /// </summary>
    public interface IMelnoBexTooltipBindable
    {
        string GetToolTip();
    }
}

namespace TemplateObjet.API
{
    /// <summary>Une parité de monnaie s'applique en multipliant (0) ou en divisant (1) par le taux.</summary>
    public enum CalculParite
    {
        Multiplied = 0,
        Divised = 1
    }
}

namespace MelnoBex
{
    /// <summary>
    /// Zoom automatique de l'aperçu : page entière ou largeur.
    /// </summary>
    public enum EnumAutoZoomMode
    {
        FitAll,
        FitWidth
    }
}

namespace LienSGBDM.Impressions
{
    /// <summary>
    /// Modes d'action pour la molette de position de la souris
    /// </summary>
    public enum PreviewMouseWheelAction
    {
        /// <summary>
        /// La molette agira pour zoomer ou dézoomer
        /// </summary>
        Zoom,

        /// <summary>
        /// La molette appliquera un défilement vertical
        /// </summary>
        VerticalScroll
    }
}

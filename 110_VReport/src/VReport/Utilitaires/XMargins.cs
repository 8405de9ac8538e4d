namespace VReport.Utilitaires
{
    /// <summary>
    /// Marges d'une page, en points (1/72 de pouce), dans l'ordre gauche, haut, bas, droite.
    /// </summary>
    public struct XMargins
    {
        public float Left, Top, Bottom, Right;

        public XMargins(float Left, float Top, float Bottom, float Right)
        {
            this.Left = Left;
            this.Top = Top;
            this.Bottom = Bottom;
            this.Right = Right;
        }
    }
}

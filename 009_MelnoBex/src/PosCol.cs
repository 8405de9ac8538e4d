namespace MelnoBex
{
    /// <summary>
    /// Position sauvée d'une colonne de liste : ordre d'affichage, largeur, icône d'en-tête.
    /// </summary>
    public struct PosCol
    {
        public int Order;
        public int Width;
        public int StateImageIndex;
    }

    /// <summary>
    /// Changement d'ordre des colonnes d'une liste.
    /// </summary>
    public delegate void EventHandlerOrder(object sender, EventOrderArgs e);
}

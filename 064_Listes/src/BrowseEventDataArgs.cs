using System.ComponentModel;

namespace Listes
{
    /// <summary>
    /// Action sur une ligne de liste (création, modification, sélection) : la référence de la
    /// ligne, le contexte passé à la fiche ouverte, et Cancel pour l'empêcher.
    /// </summary>
    public class BrowseEventDataArgs : CancelEventArgs
    {
        public object Reference;
        public object BrowseContext;
        /// <summary>Références des lignes choisies (cochées) quand l'action en porte plusieurs.</summary>
        public object ChampsDeSelection;

        public BrowseEventDataArgs(object Reference)
        {
            this.Reference = Reference;
        }
    }

    /// <summary>
    /// Liste (re)construite.
    /// </summary>
    public class EventBrowseArgs : System.EventArgs
    {
        public readonly int NbLignes;

        public EventBrowseArgs(int NbLignes)
        {
            this.NbLignes = NbLignes;
        }
    }
}

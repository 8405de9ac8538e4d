using System.Collections.Generic;

namespace Listes
{
    /// <summary>
    /// Liste affichant une liste d'objets en mémoire : chaque objet donne une ligne, remplie par
    /// AppelLigneParLigne.
    /// </summary>
    public class BrowseMem<T> : BListView
    {
        public delegate void TAppelLigneParLigne(List<T> Liste, T DonneeDansListe, BListViewItem Ligne);

        /// <summary>
        /// Remplit une ligne à partir de son objet.
        /// </summary>
        public event TAppelLigneParLigne AppelLigneParLigne;

        public delegate void TControleLigneParLigne(List<T> Liste, T DonneeDansListe, ref bool AfficherLigne);

        /// <summary>
        /// Dit si l'objet donne une ligne (AfficherLigne à faux : il est laissé).
        /// </summary>
        public event TControleLigneParLigne ControleLigneParLigne;

        private List<T> _Liste;

        /// <summary>
        /// Objets affichés : l'affectation régénère la liste.
        /// </summary>
        public List<T> Liste
        {
            get { return _Liste; }
            set
            {
                _Liste = value;
                GeneListe();
            }
        }

        /// <summary>
        /// Remplit de nouveau la ligne de l'objet Donnee et la réaffiche.
        /// </summary>
        public void OnAppelLigneParLigne(List<T> Liste, T Donnee, BListViewItem Ligne)
        {
            if (AppelLigneParLigne != null)
                AppelLigneParLigne(Liste, Donnee, Ligne);
            Ligne.MiseAJour(this);
        }

        /// <summary>
        /// Reconstruit une ligne par objet ; sans AppelLigneParLigne, la première cellule montre
        /// l'objet et la case de référence le porte.
        /// </summary>
        /// <summary>
        /// Reconstruit la liste sur le fil appelant.
        /// </summary>
        public void GeneListeNonThread()
        {
            GeneListe();
        }

        public override void GeneListe()
        {
            BeginUpdate();
            try
            {
                Items.Clear();
                if (_Liste == null)
                    return;
                foreach (T d in _Liste)
                {
                    bool Afficher = true;
                    if (ControleLigneParLigne != null)
                        ControleLigneParLigne(_Liste, d, ref Afficher);
                    if (!Afficher)
                        continue;
                    BListViewItem ligne = NouvelleLigne();
                    if (AppelLigneParLigne != null)
                        AppelLigneParLigne(_Liste, d, ligne);
                    else
                    {
                        if (ligne.data.Length > 1)
                            ligne.data[0].donnee = d;
                        ligne.data[Columns.Count].donnee = d;
                    }
                    ligne.MiseAJour(this);
                    Items.Add(ligne);
                }
            }
            finally
            {
                EndUpdate();
            }
        }
    }
}

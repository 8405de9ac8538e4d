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

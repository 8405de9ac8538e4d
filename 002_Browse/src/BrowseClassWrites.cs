using System.Collections.Generic;
using GestionBase.ClassWrite;
using Listes;

namespace Browse
{
    /// <summary>
    /// Liste d'une collection d'enregistrements en mémoire (ClassWrites) : une ligne par
    /// enregistrement, qui en est la référence (ChampDeReference), remplie par AppelLigneParLigne.
    /// Sans ClassWrites, c'est une liste lue en base.
    /// </summary>
    public class BrowseClassWrites : ListeAvecBouton
    {
        public delegate void TAppelLigneParLigne(TClassWrites ClassWrites, TClassWrite ClassWrite, BListViewItem Ligne);

        /// <summary>Remplit les cellules d'une ligne à partir de son enregistrement.</summary>
        public TAppelLigneParLigne AppelLigneParLigne;

        /// <summary>Enregistrements affichés (GeneListe les relit).</summary>
        public TClassWrites ClassWrites { get; set; }

        protected override object LitDonnees(TemplateObjet.ProgressTraitment Source)
        {
            return ClassWrites ?? base.LitDonnees(Source);
        }

        protected override IEnumerable<BListViewItem> ConstruitLignes(object Donnees)
        {
            TClassWrites cws = Donnees as TClassWrites;
            if (cws == null)
            {
                foreach (BListViewItem l in base.ConstruitLignes(Donnees)) yield return l;
                yield break;
            }
            foreach (TClassWrite cw in cws)
            {
                BListViewItem ligne = NouvelleLigne();
                ligne.data[Columns.Count].donnee = cw;
                if (AppelLigneParLigne != null) AppelLigneParLigne(cws, cw, ligne);
                yield return ligne;
            }
        }
    }
}

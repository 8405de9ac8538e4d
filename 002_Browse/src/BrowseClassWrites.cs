using System.Collections.Generic;
using GestionBase.ClassWrite;
using Listes;

namespace Browse
{
    /// <summary>
    /// Liste d'une collection d'enregistrements en mémoire (ClassWrites) : une ligne par
    /// enregistrement (que ControleLigneParLigne peut écarter), qui en est la référence
    /// (ChampDeReference), remplie par AppelLigneParLigne. Sans ClassWrites, c'est une liste lue en base.
    /// </summary>
    public class BrowseClassWrites : ListeAvecBouton
    {
        public delegate void TAppelLigneParLigne(TClassWrites ClassWrites, TClassWrite ClassWrite, BListViewItem Ligne);

        public delegate void TControleLigneParLigne(TClassWrites ClassWrites, TClassWrite ClassWrite, ref bool AfficherLigne);
        public delegate void TAction(TClassWrites ClassWrites);

        /// <summary>Remplit les cellules d'une ligne à partir de son enregistrement.</summary>
        public TAppelLigneParLigne AppelLigneParLigne;

        /// <summary>Décide si un enregistrement a sa ligne (AfficherLigne à faux : pas de ligne).</summary>
        public TControleLigneParLigne ControleLigneParLigne;

        /// <summary>Traitement des enregistrements, avant chaque construction des lignes.</summary>
        public TAction Action;

        /// <summary>Enregistrements affichés (GeneListe les relit).</summary>
        public TClassWrites ClassWrites { get; set; }

        /// <summary>
        /// Ajoute l'enregistrement aux enregistrements affichés puis régénère la liste ; Selection : sa
        /// ligne est sélectionnée et la saisie de la colonne ColSelect (si elle est donnée) s'ouvre.
        /// </summary>
        public void AddLigne(TClassWrite ClassWrite, bool Selection, int ColSelect = -1)
        {
            if (ClassWrites != null && !ClassWrites._Elements.Contains(ClassWrite))
                ClassWrites.AddClassWrite(ClassWrite);
            if (Selection)
            {
                ActiveFocus = true;
                if (ColSelect >= 0) this.ColSelect = ColSelect;
            }
            GeneListeNonThread();
            if (Selection) SelectReference = ClassWrite;
        }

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
            if (Action != null) Action(cws);
            foreach (TClassWrite cw in cws)
            {
                bool afficher = true;
                if (ControleLigneParLigne != null) ControleLigneParLigne(cws, cw, ref afficher);
                if (!afficher) continue;
                BListViewItem ligne = NouvelleLigne();
                ligne.data[Columns.Count].donnee = cw;
                if (AppelLigneParLigne != null) AppelLigneParLigne(cws, cw, ligne);
                yield return ligne;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AvTextBox;
using Listes;
using LoadResources;
using TemplateObjet;

namespace GestionVte.Lot
{
    /// <summary>
    /// Saisie des lots d'un plan, une ligne par magasin et taille (Liste) : le stock et le prix des articles,
    /// les lots de QteLot unités en stock et leur prix, et ce qui est saisi (nouvelle quantité, nouveau prix),
    /// gardé dans DicSaisieLot sous « magasin-quantité-taille ». Avec un critère (No_CritMod), la liste est lue
    /// en base : ses articles dans les magasins du plan, et les lots du plan qui le composent ; sinon elle montre
    /// la Liste donnée par l'appelant. _AutoMag, _AutoTaille : une saisie se recopie aux autres magasins, aux
    /// autres tailles ; _AutoQteMax : un prix saisi sur une ligne sans quantité lui donne le plus de lots que le
    /// stock des composants permet.
    /// </summary>
    public partial class BrowseSaisieQte : global::Browse.Browse
    {
        public List<DonneeSaisieQte> Liste = new List<DonneeSaisieQte>();
        public Dictionary<string, DonneeSaisieLot> DicSaisieLot = new Dictionary<string, DonneeSaisieLot>();
        public int QteLot = 1;
        public bool Modification;
        public bool _AutoMag, _AutoTaille, _AutoQteMax;
        /// <summary>Critère lu ("" : la Liste de l'appelant), plan et magasins du plan.</summary>
        public string No_CritMod = "";
        public string No_LotPlan = "";
        public List<string> Magasins = new List<string>();
        private string _CritLu;
        private readonly Dictionary<DonneeSaisieQte, object[]> _Infos = new Dictionary<DonneeSaisieQte, object[]>();
        private const int ColNewQte = 5, ColNewPv = 7;

        public BrowseSaisieQte()
        {
            foreach (string t in new[] { "Magasin", "Taille", "Stock", "PV article", "Lots en stock", "Nouvelle qté", "PV lot", "Nouveau PV" })
                Columns.Add(new global::Browse.BrowseColumnHeader { Text = LoadPack.Translate(t), Width = 80, PosIndex = Columns.Count });
            Columns[ColNewQte].ColonneEdit = Columns[ColNewPv].ColonneEdit = true;
            Columns[ColNewQte].TypeSaisie = Columns[ColNewPv].TypeSaisie = ColumnInputType.NUMERIQUE;
            ControlSaisies.Add(new AvRControlNumerique { Minimum = 0 });
            ValideEdit += BrowseSaisieQte_ValideEdit;
        }

        /// <summary>
        /// Relit le critère No_CritMod (ses articles et les lots du plan) ; ensuite, changer QteLot garde les
        /// saisies des autres quantités.
        /// </summary>
        public void Relire()
        {
            _CritLu = null;
            GeneListeNonThread();
            Modification = false;
        }

        public static string Cle(string No_Magasin, int Qte, string No_LibTaille)
        {
            return string.Format("{0}-{1}-{2}", No_Magasin, Qte, No_LibTaille);
        }

        protected override object LitDonnees(ProgressTraitment Source)
        {
            if (No_CritMod != "" && No_CritMod != _CritLu)
            {
                LitCritere(Source);
                _CritLu = No_CritMod;
            }
            // Chaque ligne a son lot de QteLot unités, vide s'il n'existe pas encore.
            foreach (DonneeSaisieQte d in Liste)
            {
                string k = Cle(d.No_Magasin, QteLot, d.No_LibTaille);
                if (!DicSaisieLot.ContainsKey(k))
                    DicSaisieLot.Add(k, new DonneeSaisieLot { QteLot = QteLot, No_Magasin = d.No_Magasin });
            }
            return Liste;
        }

        /// <summary>Les articles du critère dans les magasins du plan, puis les lots du plan qui le composent.</summary>
        private void LitCritere(ProgressTraitment Source)
        {
            DonneeSaisieQte modele = LitFiche(Source, No_CritMod);
            List<DonneeSaisieQte> liste = new List<DonneeSaisieQte>();
            Dictionary<string, DonneeSaisieLot> lots = new Dictionary<string, DonneeSaisieLot>();
            _Infos.Clear();
            if (modele != null)
            {
                long[] mags = Magasins.Select(m => Convert.ToInt64(m)).ToArray();
                LectureLot.Lire(Source, "SELECT a.no_magasin, a.no_libtaille, a.no_article, COALESCE(a.pa, 0), COALESCE(a.pa_hc, 0), COALESCE(a.pva, 0), COALESCE(a.stock, 0), " +
                    "COALESCE(mg.nom, ''), COALESCE(t.libelle, '') FROM article a LEFT JOIN libtaille t ON t.no_libtaille = a.no_libtaille " +
                    "LEFT JOIN magasin mg ON mg.no_magasin = a.no_magasin WHERE a.no_critmod = @p0 AND a.no_magasin = ANY(@p1) AND COALESCE(a.quarantaine, 0) = 0 " +
                    "ORDER BY a.no_magasin, t.ordre, a.no_libtaille", d =>
                {
                    DonneeSaisieQte l = (DonneeSaisieQte)AutoObject.StaticClone(modele);
                    l.No_Magasin = LectureLot.Texte(d, 0);
                    l.No_LibTaille = LectureLot.Texte(d, 1);
                    l.DonneeArticle.Add(new DonneeArticle { No_Magasin = l.No_Magasin, No_LibTaille = l.No_LibTaille, No_Article = LectureLot.Texte(d, 2), No_CritMod = No_CritMod,
                        Qte = 1, Pa = LectureLot.Nombre(d, 3), Pa_HC = LectureLot.Nombre(d, 4), Pv = LectureLot.Nombre(d, 5) });
                    _Infos[l] = new object[] { d.GetString(7), d.GetString(8), Convert.ToInt32(d.GetValue(6)), LectureLot.Nombre(d, 5) };
                    liste.Add(l);
                }, Convert.ToInt64(No_CritMod), mags);
                if (No_LotPlan != "")
                    LitLots(Source, lots, "lc.no_critmod = @p1", Convert.ToInt64(No_LotPlan), Convert.ToInt64(No_CritMod));
            }
            Liste = liste;
            DicSaisieLot = lots;
        }

        /// <summary>La fiche (modèle et critère) du critère No_CritMod, null s'il n'existe pas.</summary>
        internal static DonneeSaisieQte LitFiche(ProgressTraitment Source, string No_CritMod)
        {
            DonneeSaisieQte modele = null;
            LectureLot.Lire(Source, "SELECT m.code_modele, m.libelle, c.libelle, c.no_collection, c.no_saison, c.no_niveau1, c.no_niveau2, c.no_niveau3, c.no_niveau4, COALESCE(c.pm, false), " +
                "m.no_categorie1, m.no_categorie2, m.no_categorie3, m.no_categorie4, m.no_etiquette, m.no_grille_taille, m.no_groupe_taxe, m.no_marque, m.no_sous_famille " +
                "FROM critmod c JOIN modele m ON m.no_modele = c.no_modele WHERE c.no_critmod = @p0", d =>
            {
                Func<int, string> t = i => LectureLot.Texte(d, i);
                modele = new DonneeSaisieQte { Code_Modele = t(0), LibelleModele = t(1), LibelleCrit = t(2), No_Collection = t(3), No_Saison = t(4),
                    No_Niveau1 = t(5), No_Niveau2 = t(6), No_Niveau3 = t(7), No_Niveau4 = t(8), Pm = d.GetBoolean(9),
                    No_Categorie1 = t(10), No_Categorie2 = t(11), No_Categorie3 = t(12), No_Categorie4 = t(13), No_Etiquette = t(14),
                    No_Grille_Taille = t(15), No_Groupe_Taxe = t(16), No_Marque = t(17), No_Sous_famille = t(18) };
            }, Convert.ToInt64(No_CritMod));
            return modele;
        }

        /// <summary>
        /// Les lots du plan (prix par magasin et taille) dont un composant répond à la condition : un
        /// DonneeSaisieLot par « magasin-quantité-taille », saisi d'avance à l'existant.
        /// </summary>
        internal static void LitLots(ProgressTraitment Source, Dictionary<string, DonneeSaisieLot> Lots, string Condition, params object[] Valeurs)
        {
            LectureLot.Lire(Source, "SELECT lo.qte, a.no_magasin, a.no_libtaille, lo.no_lot, lp.no_lotprix, lp.no_article, lo.no_critmod, c.no_modele, COALESCE(a.pa_hc, 0), " +
                "COALESCE(a.pamp, a.pa, 0), COALESCE(lp.pv, 0), COALESCE(a.stock, 0), lc.no_lotcomposant, lc.no_libtaille " +
                "FROM lot lo JOIN lotprix lp ON lp.no_lot = lo.no_lot JOIN article a ON a.no_article = lp.no_article LEFT JOIN critmod c ON c.no_critmod = lo.no_critmod " +
                "JOIN lotcomposant lc ON lc.no_lotprix = lp.no_lotprix " +
                "WHERE lo.no_lotplan = @p0 AND " + Condition, d =>
            {
                Func<int, string> t = i => LectureLot.Texte(d, i);
                int qte = Convert.ToInt32(d.GetValue(0));
                string k = Cle(t(1), qte, t(2));
                DonneeSaisieLot l;
                if (!Lots.TryGetValue(k, out l))
                {
                    int stock = Convert.ToInt32(d.GetValue(11));
                    decimal pv = LectureLot.Nombre(d, 10);
                    l = new DonneeSaisieLot { QteLot = qte, No_Magasin = t(1), No_Lot = t(3), No_LotPrix = t(4), No_Article = t(5), No_Critmod = t(6), No_Modele = t(7),
                        Pa_HC = LectureLot.Nombre(d, 8), Pamp = LectureLot.Nombre(d, 9), Pv = pv, NewPv = pv, Qte = stock, NewQte = stock };
                    Lots.Add(k, l);
                }
                string kc = string.Format("{0}-{1}", t(1), t(13));
                if (!l.DicNo_LotComposant.ContainsKey(kc))
                    l.DicNo_LotComposant.Add(kc, t(12));
            }, Valeurs);
        }

        protected override IEnumerable<BListViewItem> ConstruitLignes(object Donnees)
        {
            foreach (DonneeSaisieQte d in Liste)
            {
                DonneeSaisieLot l = DicSaisieLot[Cle(d.No_Magasin, QteLot, d.No_LibTaille)];
                object[] infos;
                if (!_Infos.TryGetValue(d, out infos))
                    infos = new object[] { d.No_Magasin, d.No_LibTaille, "", "" };
                yield return new BListViewItem(new object[] { infos[0], infos[1], infos[2], infos[3], l.Qte, (decimal)l.NewQte, l.Pv, l.NewPv, d });
            }
        }

        /// <summary>La saisie passe dans le lot de sa ligne, puis, selon les options, aux lignes sœurs.</summary>
        private void BrowseSaisieQte_ValideEdit(object sender, EventArgsEdit e)
        {
            DonneeSaisieQte d = (DonneeSaisieQte)GetChampDeReference(e.Ligne);
            decimal v = Convert.ToDecimal(Items[e.Ligne].data[Columns[e.Colonne].PosIndex].donnee, CultureInfo.InvariantCulture);
            for (int i = 0; i < Items.Count; i++)
            {
                DonneeSaisieQte s = (DonneeSaisieQte)GetChampDeReference(i);
                bool memeMag = s.No_Magasin == d.No_Magasin, memeTaille = s.No_LibTaille == d.No_LibTaille;
                if (!(s == d || (_AutoMag && memeTaille && !memeMag) || (_AutoTaille && memeMag && !memeTaille) || (_AutoMag && _AutoTaille)))
                    continue;
                DonneeSaisieLot l = DicSaisieLot[Cle(s.No_Magasin, QteLot, s.No_LibTaille)];
                if (Columns[e.Colonne].PosIndex == ColNewQte)
                    l.NewQte = (int)v;
                else
                {
                    l.NewPv = v;
                    if (_AutoQteMax && l.NewQte == 0)
                        l.NewQte = s.DonneeArticle.Count == 0 ? 0 : s.DonneeArticle.Min(a => StockDe(s) / Math.Max(1, a.Qte * QteLot));
                }
                Items[i].data[ColNewQte].donnee = (decimal)l.NewQte;
                Items[i].data[ColNewPv].donnee = l.NewPv;
                Items[i].MiseAJour(this);
            }
            Modification = true;
        }

        /// <summary>Stock de l'article de la ligne, lu avec le critère (0 pour une ligne de l'appelant).</summary>
        private int StockDe(DonneeSaisieQte s)
        {
            object[] infos;
            return _Infos.TryGetValue(s, out infos) && infos[2] is int ? (int)infos[2] : 0;
        }
    }
}

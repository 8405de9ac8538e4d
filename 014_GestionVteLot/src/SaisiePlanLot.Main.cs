using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DesignProgress;
using GestionVte.Lot.ClassWrites;
using LoadResources;
using RepGestionSQL;
using TemplateObjet;

namespace GestionVte.Lot
{
    /// <summary>
    /// Le plan de lots et de promotions : entête (libellé, dates, magasins), lots par quantité d'un critère,
    /// lots composés de plusieurs modèles, ensembles promotionnels. Ouverte en création (EnCreation) ou sur un
    /// plan (LoadData, référence no_lotplan).
    /// </summary>
    sealed partial class SaisiePlanLot
    {
        private TLotPlan _LotPlan = new TLotPlan();
        /// <summary>No du plan ("" tant qu'il n'est pas enregistré).</summary>
        private new string _No_Interne = "";
        private string _No_Collection = "";
        private string _Entmulti = "";
        private readonly List<int> _ListQte = new List<int>();
        private int _IndexQte = -1;
        /// <summary>Vrai pendant un changement de grille fait par le programme (il ne relit pas les tailles).</summary>
        private bool _Modif;
        /// <summary>Les entêtes de transfert des lots, par magasin, gardés d'un enregistrement à l'autre.</summary>
        private Dictionary<string, PEntMvt> _DicEnt = new Dictionary<string, PEntMvt>();
        private PEntMvts _EntMvts = new PEntMvts();
        /// <summary>Les tailles de la grille choisie pour un lot de modèles (no_libtaille dans l'ordre).</summary>
        private List<string> _Tailles = new List<string>();

        public SaisiePlanLot()
        {
            InitializeComponent();
        }

        public override object GetActiveReference()
        {
            return _No_Interne;
        }

        protected override object LoadingData(Traitment ReadingTraitment)
        {
            TLotPlan plan = null;
            SQLDirectReader r = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
            r.RawTraitement += Reader => plan = TLotPlan.CreateLotPlan(Convert.ToString(base._No_Interne), Reader);
            r.Execute(ReadingTraitment);
            return plan;
        }

        protected override void DataLoaded(object LoadedData, bool Clone = false)
        {
            _LotPlan = (TLotPlan)LoadedData;
            _No_Interne = _LotPlan.No_Interne;
            vLibelle.Text = _LotPlan.Libelle;
            avDateDeb.IsUsed = _LotPlan.DateDebut != DateTime.MinValue;
            if (avDateDeb.IsUsed) avDateDeb.Date = _LotPlan.DateDebut;
            avDateFin.IsUsed = _LotPlan.DateFin != DateTime.MinValue;
            if (avDateFin.IsUsed) avDateFin.Date = _LotPlan.DateFin;
            avMultiMag1.IncludeListMags(_LotPlan.LotPlanMagasins.GetListMagasin());
            bModeleLot.SqlAddWhere = string.Format("lo.no_lotplan = '{0}'", EchappeSql(_No_Interne));
            bElement.SqlAddWhere = string.Format("pg.no_lotplan = '{0}'", EchappeSql(_No_Interne));
            GeneListeLot();
        }

        private void vEnregistrer_Click(object sender, EventArgs e)
        {
            Enregistrement(false);
        }

        /// <summary>Vrai (avec un message) quand l'entête ne peut pas être enregistré : libellé et magasin exigés.</summary>
        private bool CheckDataEntete()
        {
            string erreur = null;
            if (vLibelle.Text.Trim() == "")
                erreur = "Le libellé du plan est obligatoire.";
            else if (avMultiMag1.GetListMags().Count == 0)
                erreur = "Choisissez au moins un magasin.";
            else if (avDateDeb.IsUsed && avDateFin.IsUsed && avDateFin.Date < avDateDeb.Date)
                erreur = "La date de fin précède la date de début.";
            if (erreur != null)
                MessageBox.Show(this, LoadPack.Translate(erreur), LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return erreur != null;
        }

        /// <summary>Vrai (avec un message) quand la saisie de l'onglet actif ne peut pas être enregistrée.</summary>
        private bool CheckData()
        {
            if (CheckDataEntete())
                return true;
            string erreur = null;
            if (vTabSaisie.SelectedTab == vTabLotQ && avListeRecherCriteres1.Choix == "")
                erreur = "Choisissez le critère des lots.";
            else if (vTabSaisie.SelectedTab == vTabModele && vListModeleLot.Liste.Count == 0)
                erreur = "Ajoutez au moins un modèle au lot.";
            else if (vTabSaisie.SelectedTab == vTabModele && champModele1.avModele.Text.Trim() == "")
                erreur = "Le code du modèle du lot est obligatoire.";
            if (erreur != null)
                MessageBox.Show(this, LoadPack.Translate(erreur), LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return erreur != null;
        }

        /// <summary>Lit les lots du critère (onglet lot par quantité).</summary>
        private void _LectureModeleQte(string No_CritMod)
        {
            vSaisieLotQuantite.No_CritMod = No_CritMod ?? "";
            vSaisieLotQuantite.No_LotPlan = _No_Interne ?? "";
            vSaisieLotQuantite.Magasins = avMultiMag1.GetListMags();
            vSaisieLotQuantite.QteLot = vNumericQte.ValueInt;
            vSaisieLotQuantite.Relire();
        }

        /// <summary>Un modèle du lot composé : sa fiche et ses articles dans les magasins du plan.</summary>
        private ModeleAddLot LitModele(string No_CritMod, int Qte)
        {
            DonneeSaisieQte fiche = BrowseSaisieQte.LitFiche(null, No_CritMod);
            if (fiche == null)
                return null;
            ModeleAddLot m = new ModeleAddLot { No_CritMod = No_CritMod, Code_Modele = fiche.Code_Modele, Libelle = fiche.LibelleModele, No_Grille_Taille = fiche.No_Grille_Taille, Qte = Qte, Fiche = fiche };
            LectureLot.Lire(null, "SELECT no_magasin, no_libtaille, no_article, COALESCE(pa, 0), COALESCE(pa_hc, 0), COALESCE(pva, 0) FROM article " +
                "WHERE no_critmod = @p0 AND no_magasin = ANY(@p1) AND COALESCE(quarantaine, 0) = 0 ORDER BY no_magasin, no_libtaille", d =>
                m.Articles.Add(new DonneeArticle { No_Magasin = LectureLot.Texte(d, 0), No_LibTaille = LectureLot.Texte(d, 1), No_Article = LectureLot.Texte(d, 2), No_CritMod = No_CritMod,
                    Pa = LectureLot.Nombre(d, 3), Pa_HC = LectureLot.Nombre(d, 4), Pv = LectureLot.Nombre(d, 5) }),
                Convert.ToInt64(No_CritMod), avMultiMag1.GetListMags().Select(x => Convert.ToInt64(x)).ToArray());
            return m;
        }

        /// <summary>Ajoute le critère au lot composé (une unité de plus s'il y est déjà).</summary>
        private void _AddModeleLot(string No_CritMod)
        {
            if (string.IsNullOrEmpty(No_CritMod))
                return;
            ModeleAddLot present = vListModeleLot.Liste.FirstOrDefault(x => x.No_CritMod == No_CritMod);
            if (present != null)
                present.Qte++;
            else
            {
                ModeleAddLot m = LitModele(No_CritMod, 1);
                if (m == null)
                    return;
                vListModeleLot.Liste.Add(m);
            }
            vListModeleLot.GeneListe();
            AutoAffectationGT(false);
            GenerationModele();
            CreateListeSaisie();
            _EnabledLot();
            avCritModSelect1.ResetObject();
        }

        /// <summary>La grille du lot prend celle du premier modèle quand elle est vide (ou toujours avec Force).</summary>
        private void AutoAffectationGT(bool Force)
        {
            if (!Force && avGrille.Choix != "")
                return;
            _Modif = true;
            avGrille.Choix = vListModeleLot.Liste.Count == 0 ? "" : vListModeleLot.Liste[0].No_Grille_Taille;
            _Modif = false;
            _Tailles = LitTailles(null, avGrille.Choix);
        }

        private static List<string> LitTailles(ProgressTraitment Source, string No_Grille_Taille)
        {
            List<string> tailles = new List<string>();
            if (No_Grille_Taille != "" && No_Grille_Taille != "%nil%")
                LectureLot.Lire(Source, "SELECT no_libtaille FROM libtaille WHERE no_grille_taille = @p0 ORDER BY ordre, no_libtaille", d => tailles.Add(LectureLot.Texte(d, 0)), Convert.ToInt64(No_Grille_Taille));
            return tailles;
        }

        /// <summary>La fiche du modèle du lot : codes et libellés des modèles joints par « + », classement du premier.</summary>
        private void GenerationModele()
        {
            if (vListModeleLot.Liste.Count == 0)
            {
                champModele1.Annulation();
                return;
            }
            DonneeSaisieQte fiche = (DonneeSaisieQte)AutoObject.StaticClone(vListModeleLot.Liste[0].Fiche);
            fiche.Code_Modele = string.Join("+", vListModeleLot.Liste.Select(m => m.Qte > 1 ? m.Qte + m.Code_Modele : m.Code_Modele));
            fiche.LibelleModele = string.Join(" + ", vListModeleLot.Liste.Select(m => m.Libelle));
            fiche.LibelleCrit = LoadPack.Translate("lot");
            champModele1.Affiche(fiche);
        }

        /// <summary>
        /// Les lignes du lot composé : par magasin du plan et taille (celles de la grille, sinon celles du premier
        /// modèle), chaque modèle y met son article de cette taille (à défaut son premier article du magasin).
        /// Les saisies déjà faites sont gardées.
        /// </summary>
        private void CreateListeSaisie()
        {
            List<DonneeSaisieQte> liste = new List<DonneeSaisieQte>();
            if (vListModeleLot.Liste.Count > 0)
            {
                ModeleAddLot premier = vListModeleLot.Liste[0];
                foreach (string mag in avMultiMag1.GetListMags())
                {
                    List<string> tailles = _Tailles.Count > 0 ? _Tailles : premier.Articles.Where(a => a.No_Magasin == mag).Select(a => a.No_LibTaille).Distinct().ToList();
                    foreach (string taille in tailles)
                    {
                        DonneeSaisieQte l = (DonneeSaisieQte)AutoObject.StaticClone(premier.Fiche);
                        l.No_Magasin = mag;
                        l.No_LibTaille = taille;
                        foreach (ModeleAddLot m in vListModeleLot.Liste)
                        {
                            DonneeArticle a = m.Articles.FirstOrDefault(x => x.No_Magasin == mag && x.No_LibTaille == taille) ?? m.Articles.FirstOrDefault(x => x.No_Magasin == mag);
                            if (a == null) { l = null; break; }
                            DonneeArticle c = (DonneeArticle)AutoObject.StaticClone(a);
                            c.Qte = m.Qte;
                            l.DonneeArticle.Add(c);
                        }
                        if (l != null) liste.Add(l);
                    }
                }
            }
            vListeQuantiteLot.QteLot = 1;
            vListeQuantiteLot.Liste = liste;
            vListeQuantiteLot.GeneListeNonThread();
        }

        /// <summary>Relit le lot composé No_Lot : ses modèles, sa fiche, ses prix par magasin et taille.</summary>
        private void _LectureModeleLot(string No_Lot)
        {
            List<string[]> composants = new List<string[]>();
            string critLot = "";
            LectureLot.Lire(null, "SELECT lc.no_critmod, MAX(lc.qte), MIN(lo.no_critmod) FROM lot lo JOIN lotprix lp ON lp.no_lot = lo.no_lot JOIN lotcomposant lc ON lc.no_lotprix = lp.no_lotprix " +
                "WHERE lo.no_lot = @p0 GROUP BY lc.no_critmod ORDER BY lc.no_critmod", d => { composants.Add(new[] { LectureLot.Texte(d, 0), LectureLot.Texte(d, 1) }); critLot = LectureLot.Texte(d, 2); }, Convert.ToInt64(No_Lot));
            foreach (string[] c in composants)
            {
                ModeleAddLot m = LitModele(c[0], Convert.ToInt32(c[1]));
                if (m != null) vListModeleLot.Liste.Add(m);
            }
            vListModeleLot.GeneListe();
            AutoAffectationGT(true);
            DonneeSaisieQte fiche = critLot == "" ? null : BrowseSaisieQte.LitFiche(null, critLot);
            if (fiche != null) champModele1.Affiche(fiche);
            Dictionary<string, DonneeSaisieLot> lots = new Dictionary<string, DonneeSaisieLot>();
            BrowseSaisieQte.LitLots(null, lots, "lo.no_lot = @p1", Convert.ToInt64(_No_Interne), Convert.ToInt64(No_Lot));
            vListeQuantiteLot.DicSaisieLot = lots;
            CreateListeSaisie();
            _EnabledLot();
        }

        /// <summary>Vide le lot composé en saisie.</summary>
        private void _ClearLot()
        {
            vListModeleLot.Liste = new List<ModeleAddLot>();
            vListModeleLot.Modif = false;
            champModele1.Annulation();
            _Modif = true;
            avGrille.Choix = "";
            _Modif = false;
            _Tailles = new List<string>();
            vListeQuantiteLot.DicSaisieLot = new Dictionary<string, DonneeSaisieLot>();
            CreateListeSaisie();
        }

        /// <summary>La fiche et la grille du lot composé ne se saisissent qu'avec au moins un modèle.</summary>
        private void _EnabledLot()
        {
            champModele1.Enabled = avGrille.Enabled = vListModeleLot.Liste.Count > 0;
        }

        private void traiGt_TraitmentProc(Traitment Source, ProgressStats Stats)
        {
            Source.ContextReturnDatas = new object[] { LitTailles(Source, (string)Source.ContextDatas[0]) };
        }

        private void traiGt_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error != null)
                return;
            _Tailles = (List<string>)Source.ContextReturnDatas[0];
            CreateListeSaisie();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && ContainHasBeenModified()
                && MessageBox.Show(this, LoadPack.Translate("La dernière saisie n'est pas enregistrée. Voulez-vous annuler les modifications?"), LoadPack.Translate("Attention"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                e.Cancel = true;
            base.OnFormClosing(e);
        }
    }
}

namespace GestionVte.Lot
{
    partial class SaisiePlanLot
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox vLibelle;
        private DateLot avDateDeb, avDateFin;
        private AvControl.AvMultiMag avMultiMag1;
        private System.Windows.Forms.Button vSauveEntete, vEnregistrer, vQtePre, vQteSui, vAddModele, vSupModele;
        private System.Windows.Forms.TabControl vTabListe, vTabSaisie;
        private System.Windows.Forms.TabPage vTabMPlan, vTabPromo, vTabLotQ, vTabModele, vTabEnsemble;
        private global::Browse.Browse bModeleLot, bElement;
        private SelecteurCritMod avListeRecherCriteres1, avCritModSelect1;
        private MelnoBex.VNumericUpDown vNumericQte;
        private BrowseSaisieQte vSaisieLotQuantite, vListeQuantiteLot;
        private ListeModeleLot vListModeleLot;
        private ChoixTable avGrille;
        private ChampModele champModele1;
        private GestionPromo.SaisiePromo saisiePormo1;

        #region Code généré par le Concepteur Windows Form

        private void InitializeComponent()
        {
            System.Windows.Forms.Label Etiquette(string Texte) { return new System.Windows.Forms.Label { Text = LoadResources.LoadPack.Translate(Texte), AutoSize = true, Margin = new System.Windows.Forms.Padding(3, 6, 3, 0) }; }
            System.Windows.Forms.Button Bouton(string Texte) { return new System.Windows.Forms.Button { Text = LoadResources.LoadPack.Translate(Texte), AutoSize = true }; }
            this.vLibelle = new System.Windows.Forms.TextBox { Width = 220 };
            this.avDateDeb = new DateLot();
            this.avDateFin = new DateLot();
            this.avMultiMag1 = new AvControl.AvMultiMag { Dock = System.Windows.Forms.DockStyle.Right, Width = 220 };
            this.vSauveEntete = Bouton("Enregistrer l'entête");
            this.vEnregistrer = Bouton("Enregistrer la saisie");
            this.vQtePre = Bouton("<");
            this.vQteSui = Bouton(">");
            this.vAddModele = Bouton("Ajouter le modèle");
            this.vSupModele = Bouton("Supprimer le modèle");
            this.vTabListe = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Left, Width = 320 };
            this.vTabSaisie = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Fill };
            this.vTabMPlan = new System.Windows.Forms.TabPage(LoadResources.LoadPack.Translate("Lots du plan"));
            this.vTabPromo = new System.Windows.Forms.TabPage(LoadResources.LoadPack.Translate("Ensembles"));
            this.vTabLotQ = new System.Windows.Forms.TabPage(LoadResources.LoadPack.Translate("Lot par quantité"));
            this.vTabModele = new System.Windows.Forms.TabPage(LoadResources.LoadPack.Translate("Lot de modèles"));
            this.vTabEnsemble = new System.Windows.Forms.TabPage(LoadResources.LoadPack.Translate("Ensemble promotionnel"));
            this.bModeleLot = new global::Browse.Browse { Dock = System.Windows.Forms.DockStyle.Fill, MonoLecture = true };
            this.bElement = new global::Browse.Browse { Dock = System.Windows.Forms.DockStyle.Fill, MonoLecture = true };
            this.avListeRecherCriteres1 = new SelecteurCritMod { Dock = System.Windows.Forms.DockStyle.Left, Width = 300 };
            this.avCritModSelect1 = new SelecteurCritMod { Dock = System.Windows.Forms.DockStyle.Left, Width = 300 };
            this.vNumericQte = new MelnoBex.VNumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = 60 };
            this.vSaisieLotQuantite = new BrowseSaisieQte { Dock = System.Windows.Forms.DockStyle.Fill };
            this.vListeQuantiteLot = new BrowseSaisieQte { Dock = System.Windows.Forms.DockStyle.Fill };
            this.vListModeleLot = new ListeModeleLot { Dock = System.Windows.Forms.DockStyle.Top, Height = 110 };
            this.avGrille = new ChoixTable { Table = "grille_taille", Width = 160 };
            this.champModele1 = new ChampModele { Dock = System.Windows.Forms.DockStyle.Top, Height = 190 };
            this.saisiePormo1 = new GestionPromo.SaisiePromo { Dock = System.Windows.Forms.DockStyle.Fill };
            this.SuspendLayout();
            // 
            // Entête : libellé, dates, magasins
            // 
            System.Windows.Forms.FlowLayoutPanel entete = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill };
            entete.Controls.AddRange(new System.Windows.Forms.Control[] { Etiquette("Libellé"), this.vLibelle, Etiquette("Début"), this.avDateDeb,
                Etiquette("Fin"), this.avDateFin, this.vSauveEntete, this.vEnregistrer });
            System.Windows.Forms.Panel haut = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 110 };
            haut.Controls.Add(entete);
            haut.Controls.Add(this.avMultiMag1);
            // 
            // Listes du plan
            // 
            this.bModeleLot.Columns.Add(new global::Browse.BrowseColumnHeader { Text = LoadResources.LoadPack.Translate("Code modèle"), ChampSQL = "m.code_modele", Width = 110 });
            this.bModeleLot.Columns.Add(new global::Browse.BrowseColumnHeader { Text = LoadResources.LoadPack.Translate("Libellé"), ChampSQL = "m.libelle", Width = 130 });
            this.bModeleLot.Columns.Add(new global::Browse.BrowseColumnHeader { Text = LoadResources.LoadPack.Translate("Qté"), ChampSQL = "lo.qte", Width = 50 });
            this.bModeleLot.SqlAddTable = "lot AS lo LEFT JOIN critmod AS c ON c.no_critmod = lo.no_critmod LEFT JOIN modele AS m ON m.no_modele = c.no_modele";
            this.bModeleLot.SqlChampDeReference = "lo.no_lot::text";
            this.bModeleLot.SqlAddColSelect = "lo.qte, (SELECT MIN(lc.no_critmod) FROM lotprix AS lp JOIN lotcomposant AS lc ON lc.no_lotprix = lp.no_lotprix WHERE lp.no_lot = lo.no_lot)";
            this.bModeleLot.SqlAddWhere = "lo.no_lotplan IS NULL AND false";
            this.bElement.Columns.Add(new global::Browse.BrowseColumnHeader { Text = LoadResources.LoadPack.Translate("Libellé"), ChampSQL = "pg.libelle", Width = 180 });
            this.bElement.Columns.Add(new global::Browse.BrowseColumnHeader { Text = LoadResources.LoadPack.Translate("Remise"), ChampSQL = "pg.pourcentage", Width = 80 });
            this.bElement.SqlAddTable = "promogroup AS pg";
            this.bElement.SqlChampDeReference = "pg.no_promogroup::text";
            this.bElement.SqlAddWhere = "pg.no_lotplan IS NULL AND false";
            this.vTabMPlan.Controls.Add(this.bModeleLot);
            this.vTabPromo.Controls.Add(this.bElement);
            this.vTabListe.TabPages.AddRange(new[] { this.vTabMPlan, this.vTabPromo });
            // 
            // Lot par quantité
            // 
            System.Windows.Forms.FlowLayoutPanel quantite = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 34 };
            quantite.Controls.AddRange(new System.Windows.Forms.Control[] { Etiquette("Quantité du lot"), this.vQtePre, this.vNumericQte, this.vQteSui });
            this.vTabLotQ.Controls.Add(this.vSaisieLotQuantite);
            this.vTabLotQ.Controls.Add(quantite);
            this.vTabLotQ.Controls.Add(this.avListeRecherCriteres1);
            // 
            // Lot de modèles
            // 
            System.Windows.Forms.FlowLayoutPanel modeles = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 34 };
            modeles.Controls.AddRange(new System.Windows.Forms.Control[] { this.vAddModele, this.vSupModele, Etiquette("Grille de tailles"), this.avGrille });
            this.vTabModele.Controls.Add(this.vListeQuantiteLot);
            this.vTabModele.Controls.Add(this.champModele1);
            this.vTabModele.Controls.Add(this.vListModeleLot);
            this.vTabModele.Controls.Add(modeles);
            this.vTabModele.Controls.Add(this.avCritModSelect1);
            this.vTabEnsemble.Controls.Add(this.saisiePormo1);
            this.vTabSaisie.TabPages.AddRange(new[] { this.vTabLotQ, this.vTabModele, this.vTabEnsemble });
            // 
            // Événements
            // 
            this.vSauveEntete.Click += new System.EventHandler(this.vSauveEntete_Click);
            this.vEnregistrer.Click += new System.EventHandler(this.vEnregistrer_Click);
            this.avMultiMag1.EvChangeSelection += new System.EventHandler(this.avMultiMag1_EvChangeSelection);
            this.vNumericQte.DataChanged += new System.EventHandler(this.vNumericUpDown1_DataChanged);
            this.vQtePre.Click += new System.EventHandler(this.vQtePre_Click);
            this.vQteSui.Click += new System.EventHandler(this.vQteSui_Click);
            this.vSaisieLotQuantite.ApresConstructionListe += new System.EventHandler<Listes.EventBrowseArgs>(this.SaisieLotQuantite_ApresConstructionListe);
            this.vListModeleLot.ValideChampSaisie += new Listes.BListView.PEdit(this.vListModeleLot_ValideChampSaisie);
            this.vAddModele.Click += new System.EventHandler(this.vAddModele_Click);
            this.vSupModele.Click += new System.EventHandler(this.vSupModele_Click);
            this.avCritModSelect1.ApresSelectionParBouton += new System.EventHandler<Listes.BrowseEventDataArgs>(this.avCritModSelect1_ApresSelectionParBouton);
            this.avCritModSelect1.EvRechercheTerminee += new System.EventHandler<norteRo.EventArgsSelect>(this.avCritModSelect1_EvRechercheTerminee);
            this.avGrille.DataValidated += new System.EventHandler(this.avRechGrille_DataValidated);
            this.bModeleLot.EventModification += new System.EventHandler<Listes.BrowseEventDataArgs>(this.bModeleLot_EventModification);
            this.bElement.EventModification += new System.EventHandler<Listes.BrowseEventDataArgs>(this.bElement_EventModification);
            this.avListeRecherCriteres1.EvNewSelectModele += new System.EventHandler(this.avListeRecherCriteres1_EvNewSelectModele);
            this.avListeRecherCriteres1.EvAvantSelectModele += new System.ComponentModel.CancelEventHandler(this.avListeRecherCriteres1_EvAvantSelectModele);
            this.avListeRecherCriteres1.EvSelectAutreControl += new System.EventHandler(this.avListeRecherCriteres1_EvSelectAutreControl);
            this.vTabListe.SelectedIndexChanged += new System.EventHandler(this.vTabListe_SelectedIndexChanged);
            this.vTabSaisie.SelectedIndexChanged += new System.EventHandler(this.vTabSaisie_SelectedIndexChanged);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.SaisiePlanLot_KeyUp);
            this.Load += new System.EventHandler(this.SaisiePlanLot_ApresLectureXml);
            this.FormClosed += delegate { this.SaisiePlanLot_AvantSauvegardXml(this, System.EventArgs.Empty); };
            // 
            // SaisiePlanLot
            // 
            this.ClientSize = new System.Drawing.Size(1100, 700);
            this.KeyPreview = true;
            this.Controls.Add(this.vTabSaisie);
            this.Controls.Add(this.vTabListe);
            this.Controls.Add(haut);
            this.Name = "SaisiePlanLot";
            this.Text = LoadResources.LoadPack.Translate("Plan de lots et promotions");
            this.ResumeLayout(false);
        }

        #endregion
    }
}

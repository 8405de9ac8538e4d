using System;
using System.Drawing;
using System.Windows.Forms;
using Listes;
using MelnoBex;

namespace Clients.Carte
{
	partial class ParamTypeCarteModif
	{
		/// <summary>
		/// Retire les marques d'erreur posées par le contrôle précédent.
		/// </summary>
		private void _SuppErreur()
		{
			foreach (AvForm.VCtrlHotSpot Erreur in _ListeErreur)
				Erreur.Close();
			_ListeErreur.Clear();
		}

		/// <summary>
		/// Fiche d'un type de carte : libellé, type, puis un onglet par famille de réglages.
		/// </summary>
		private new void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			SuspendLayout();
			Func<string, VLabel> L = t => new VLabel { Text = t, AutoSize = true };
			Func<string, VCheckBox> C = t => new VCheckBox { Text = t, AutoSize = true };
			Func<string, MelnoBex.Templates.VButtonTemplate> B = t => new MelnoBex.Templates.VButtonTemplate { Text = t };
			Func<string, BColumnHeader> H = t => new BColumnHeader { Text = t, Width = 110 };
			Func<VNumericUpDown> N = () => new VNumericUpDown { Maximum = 1000000 };

			vLibelle = new LienSGBDM.UIs.SchemaTextBox { Champs = "libelle", Width = 300 };
			vLabel1 = L("Libellé"); vLabel2 = L("Type de carte");
			avTypeCarte = new AvComboBoxEnum { EnumType = typeof(torbeZo.TypeCarte), Width = 200 };
			vTabTypeCarte = new VTabControl { Dock = DockStyle.Fill };
			vCommun = new VTabPage { Text = "Commun" }; vRemise = new VTabPage { Text = "Remise" };
			vFidelite = new VTabPage { Text = "Fidélité" }; vPoint = new VTabPage { Text = "Points" };
			vFiltre = new VTabPage { Text = "Filtre" }; vmMagasin = new VTabPage { Text = "Magasins" };
			vTArrondi = new VTabPage { Text = "Arrondi" };

			// Commun
			vEncodage = new VTextBox(); vCheckCodage = C("Encodage de la carte"); vCheckAutoEdite = C("Edition automatique");
			avValidite = new AvComboBoxEnum { EnumType = typeof(torbeZo.Validite), Width = 250 };
			vLabel3 = L("Validité"); vNumericNbj = N(); vScriptDate = new VTextBox { Width = 200 };
			vFix = L("Date"); vNbj = L("Nombre de jours"); vMessageFin = new VTextBox { Width = 300 }; vLabel4 = L("Message de fin de validité");
			vCheckAutoChange = C("Changement automatique"); vCheckCompteur = C("Compteur"); vCheckForcedef = C("Type par défaut");
			vNCreationCarte = N(); vLabel10 = L("Création de carte");
			customReportDefParam1 = new AvControl.CustomReportDefParam(); vLabel9 = L("Format d'impression");
			vCheckdebitapresf = C("Débit après fidélité"); vCheckdebitapresp = C("Débit après points");
			vNumericMois = N(); vLabel11 = L("Mois");
			vSModele = new VButton { Text = "Modèle" };
			Ranger(vCommun, vLabel3, avValidite, vFix, vScriptDate, vNbj, vNumericNbj, vCheckAutoChange, vCheckCodage, vEncodage, vCheckAutoEdite,
				vLabel4, vMessageFin, vCheckCompteur, vCheckForcedef, vLabel10, vNCreationCarte, vLabel9, customReportDefParam1,
				vCheckdebitapresf, vCheckdebitapresp, vLabel11, vNumericMois, vSModele);

			// Remise
			vLabel5 = L("Pourcentage de remise"); vNumericRemise = N(); vCheckSansRemise = C("Sans remise sur les articles remisés");
			vCheckArtErr = C("Articles en erreur"); vCheckSansSolde = C("Sans solde");
			Ranger(vRemise, vLabel5, vNumericRemise, vCheckSansRemise, vCheckArtErr, vCheckSansSolde);

			// Fidélité
			vFideliteCalcul = new VTabControl { Dock = DockStyle.Fill };
			vTabFildeliteCAvantage = new VTabPage { Text = "Calcul" }; vFideliteAvantage = new VTabPage { Text = "Avantage" };
			avFideliteDeclancheur = new AvComboBoxEnum { EnumType = typeof(torbeZo.Declancheur), Width = 250 }; vLabel6 = L("Déclencheur");
			vFideliteRepate = C("Répéter"); vFidelitePaliers = N(); vLabel8 = L("Paliers"); vSeparator1 = new VSeparator();
			ListeFideliteSeuil = new BListView(); bColumnHeader1 = H("Palier"); bFideliteSeuil = H("Seuil");
			vCheckResetFidelite = C("Remise à zéro");
			avFideliteAvantage = new AvComboBoxEnum { EnumType = typeof(torbeZo.Avantage), Width = 250 }; vFideliteCadeaux = C("Cadeaux");
			vFideliteTabAvantage = new VTabControl { Dock = DockStyle.Fill };
			vFideliteTabCadeaux = new VTabPage { Text = "Cadeaux" }; vFideliteTabP100 = new VTabPage { Text = "Pourcentage" };
			vFideliteTabMontanFix = new VTabPage { Text = "Montant" }; vFideliteTabMessage = new VTabPage { Text = "Message" };
			vFideliteTabSArticle = new VTabPage { Text = "Articles" };
			vMessageTicket = new VTextBox { Multiline = true, Width = 300, Height = 80 };
			ListeFideliteCadeaux = new BListView(); bPalier2 = H("Palier"); bColumnHeader2 = H("Cadeau");
			vSplitContainer1 = new VSplitContainer { Dock = DockStyle.Fill };
			TWListeFideliteCadeaux = new Browse.BrowseClassWrites { Dock = DockStyle.Fill }; bColumnHeader3 = H("Libellé"); bColumnHeader4 = H("Valeur");
			vEnChequeP100 = C("En chèque"); ListFidelitePourcentage = new BListView(); bColumnHeader5 = H("Palier"); bColumnHeader6 = H("Pourcentage");
			vEnChequeMontant = C("En chèque"); ListFideliteMontant = new BListView(); bColumnHeader7 = H("Palier"); bColumnHeader8 = H("Montant");
			vBFASup = B("Supprimer"); vBFAModif = B("Modifier"); vBFACreate = B("Créer");
			TWListeFideliteArticle = new Browse.BrowseClassWrites { Dock = DockStyle.Fill }; bColumnHeader9 = H("Libellé"); bType = H("Type"); bValeur = H("Valeur");
			vBFCSup = B("Supprimer"); vBFCModif = B("Modifier"); vBFCCreate = B("Créer");
			vCheckCadeuxSup = C("Générer un bon"); vEnChequeCadeaux = C("En chèque");
			Colonnes(ListeFideliteSeuil, bColumnHeader1, bFideliteSeuil);
			Colonnes(ListeFideliteCadeaux, bPalier2, bColumnHeader2);
			Colonnes(TWListeFideliteCadeaux, bColumnHeader3, bColumnHeader4);
			Colonnes(ListFidelitePourcentage, bColumnHeader5, bColumnHeader6);
			Colonnes(ListFideliteMontant, bColumnHeader7, bColumnHeader8);
			Colonnes(TWListeFideliteArticle, bColumnHeader9, bType, bValeur);
			vSplitContainer1.Panel1.Controls.Add(ListeFideliteCadeaux);
			vSplitContainer1.Panel2.Controls.Add(TWListeFideliteCadeaux);
			ListeFideliteCadeaux.Dock = DockStyle.Fill;
			Ranger(vFideliteTabCadeaux, vSplitContainer1, vBFCCreate, vBFCModif, vBFCSup, vCheckCadeuxSup, vEnChequeCadeaux);
			Ranger(vFideliteTabP100, ListFidelitePourcentage, vEnChequeP100);
			Ranger(vFideliteTabMontanFix, ListFideliteMontant, vEnChequeMontant);
			Ranger(vFideliteTabMessage, vMessageTicket);
			Ranger(vFideliteTabSArticle, TWListeFideliteArticle, vBFACreate, vBFAModif, vBFACreate, vBFASup);
			vFideliteTabAvantage.TabPages.AddRange(new TabPage[] { vFideliteTabCadeaux, vFideliteTabP100, vFideliteTabMontanFix, vFideliteTabMessage, vFideliteTabSArticle });
			Ranger(vTabFildeliteCAvantage, vLabel6, avFideliteDeclancheur, vLabel8, vFidelitePaliers, vFideliteRepate, vCheckResetFidelite, vSeparator1, ListeFideliteSeuil);
			Ranger(vFideliteAvantage, avFideliteAvantage, vFideliteCadeaux, vFideliteTabAvantage);
			vFideliteCalcul.TabPages.AddRange(new TabPage[] { vTabFildeliteCAvantage, vFideliteAvantage });
			vFidelite.Controls.Add(vFideliteCalcul);

			// Points
			vPointCalcul = new VTabControl { Dock = DockStyle.Fill };
			vTabPointCAvantage = new VTabPage { Text = "Calcul" }; vPointAvantage = new VTabPage { Text = "Avantage" };
			vPointRepate = C("Répéter"); vPointPaliers = N(); vLabel15 = L("Paliers"); vSeparator3 = new VSeparator();
			avPointDeclancheur = new AvComboBoxEnum { EnumType = typeof(torbeZo.Declancheur), Width = 250 }; vLabel14 = L("Déclencheur");
			ListePointSeuil = new BListView(); bColumnHeader13 = H("Palier"); bPointSeuil = H("Seuil"); bColumnHeader12 = H("Points");
			vPointMontant = C("Montant"); vPointCadeaux = C("Cadeaux"); vPointPourcentage = C("Pourcentage");
			vPointTabAvantage = new VTabControl { Dock = DockStyle.Fill };
			vPointTabCadeaux = new VTabPage { Text = "Cadeaux" }; vPointTabMontant = new VTabPage { Text = "Montant" };
			vPointTabPourcentage = new VTabPage { Text = "Pourcentage" };
			vBPCSup = B("Supprimer"); vBPCModif = B("Modifier"); vBPCCreate = B("Créer");
			TWListePointCadeaux = new Browse.BrowseClassWrites { Dock = DockStyle.Fill }; bColumnHeader17 = H("Libellé"); bColumnHeader10 = H("Valeur");
			ListPointMontant = new BListView(); bColumnHeader15 = H("Points"); bColumnHeader16 = H("Montant");
			ListPointPourcentage = new BListView(); bColumnHeader11 = H("Points"); bColumnHeader14 = H("Pourcentage");
			vSuppPoint = B("Supprimer"); vAddPoint = B("Ajouter"); vSuppPointP = B("Supprimer"); vAddPointP = B("Ajouter");
			vEnChequeCadeauxP = C("En chèque"); vCheckResetPoint = C("Remise à zéro"); vCheckResetPointPoint = C("Remise à zéro des points");
			vCheckPointFlottant = C("Points décimaux"); vCheckVenteEnPoint = C("Vente en points"); vVenteUniqueEnPoint = C("Vente unique en points");
			vLabel12 = L("Valeur d'un point"); vAPoint = N(); vPointMin = N(); vLabel13 = L("Minimum"); vCptMin = N(); vLabel16 = L("Compteur minimum");
			Colonnes(ListePointSeuil, bColumnHeader13, bPointSeuil, bColumnHeader12);
			Colonnes(TWListePointCadeaux, bColumnHeader17, bColumnHeader10);
			Colonnes(ListPointMontant, bColumnHeader15, bColumnHeader16);
			Colonnes(ListPointPourcentage, bColumnHeader11, bColumnHeader14);
			Ranger(vPointTabCadeaux, TWListePointCadeaux, vBPCCreate, vBPCModif, vBPCSup, vEnChequeCadeauxP);
			Ranger(vPointTabMontant, ListPointMontant, vAddPoint, vSuppPoint);
			Ranger(vPointTabPourcentage, ListPointPourcentage, vAddPointP, vSuppPointP);
			vPointTabAvantage.TabPages.AddRange(new TabPage[] { vPointTabCadeaux, vPointTabMontant, vPointTabPourcentage });
			Ranger(vTabPointCAvantage, vLabel14, avPointDeclancheur, vLabel15, vPointPaliers, vPointRepate, vCheckResetPoint, vCheckResetPointPoint,
				vCheckPointFlottant, vCheckVenteEnPoint, vVenteUniqueEnPoint, vLabel12, vAPoint, vLabel13, vPointMin, vLabel16, vCptMin, vSeparator3, ListePointSeuil);
			Ranger(vPointAvantage, vPointMontant, vPointCadeaux, vPointPourcentage, vPointTabAvantage);
			vPointCalcul.TabPages.AddRange(new TabPage[] { vTabPointCAvantage, vPointAvantage });
			vPoint.Controls.Add(vPointCalcul);

			// Filtre, magasins, arrondi
			vCheckFiltre = C("Filtrer les articles"); vLabel7 = L("Articles concernés");
			extractComponent1 = new ExtractionWindow.FrontEndFilterComponent();
			filtreBouton1 = new ExtractionWindow.FiltreBouton { Text = "Filtre" };
			Ranger(vFiltre, vCheckFiltre, vLabel7, filtreBouton1);
			avMultiMagasin = new AvControl.AvMultiMag { Dock = DockStyle.Fill };
			vmMagasin.Controls.Add(avMultiMagasin);
			controlArrondi1 = new Parametrage.Controls.ControlArrondi { Dock = DockStyle.Fill };
			vTArrondi.Controls.Add(controlArrondi1);

			vTabTypeCarte.TabPages.AddRange(new TabPage[] { vCommun, vRemise, vFidelite, vPoint, vFiltre, vmMagasin, vTArrondi });

			FlowLayoutPanel Entete = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
			Entete.Controls.AddRange(new Control[] { vLabel1, vLibelle, vLabel2, avTypeCarte });
			Panel Corps = new Panel { Dock = DockStyle.Fill };
			Corps.Controls.Add(vTabTypeCarte);
			Controls.Add(Corps);
			Controls.Add(Entete);
			Corps.BringToFront();
			ClientSize = new Size(760, 560);
			Name = "ParamTypeCarteModif";

			// Ecouteurs ; chaque liste part sur la première valeur de son énumération.
			foreach (AvComboBoxEnum Liste in new AvComboBoxEnum[] { avTypeCarte, avValidite, avFideliteDeclancheur, avFideliteAvantage, avPointDeclancheur })
				Liste.SelectedIndex = 0;
			avTypeCarte.DataChanged += avTypeCarte_DataChanged;
			foreach (AvComboBoxEnum Liste in new AvComboBoxEnum[] { avValidite, avFideliteDeclancheur, avFideliteAvantage, avPointDeclancheur })
				Liste.DataChanged += _DataChanged;
			foreach (VCheckBox Case in new VCheckBox[] { vCheckCodage, vCheckFiltre, vFideliteCadeaux, vPointMontant, vPointCadeaux, vPointPourcentage, vCheckVenteEnPoint })
				Case.CheckedChanged += _DataChanged;
			vFidelitePaliers.DataChanged += vFidelitePaliers_DataChanged;
			vPointPaliers.DataChanged += vPointPaliers_DataChanged;
			TWListeFideliteCadeaux.EventCreation += TWListeFideliteCadeaux_EventCreation;
			TWListeFideliteArticle.EventCreation += TWListeFideliteArticle_EventCreation;
			TWListePointCadeaux.EventCreation += TWListePointCadeaux_EventCreation;
			ResumeLayout(false);
			PerformLayout();
		}

		private static void Ranger(Control Page, params Control[] Controles)
		{
			FlowLayoutPanel Flux = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = true };
			foreach (Control c in Controles)
				if (c != null && c.Parent != Flux)
					Flux.Controls.Add(c);
			Page.Controls.Add(Flux);
		}

		private static void Colonnes(BListView Liste, params BColumnHeader[] Entetes)
		{
			foreach (BColumnHeader Entete in Entetes)
				Liste.Columns.Add(Entete);
		}
	}
}

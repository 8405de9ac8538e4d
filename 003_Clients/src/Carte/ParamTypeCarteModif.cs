/*
 * Edits one card type record stored in the "typecarte" table, in create or modify mode, through
 * the RecordTClassWrite overrides for table name, record creation or loading, data display and
 * validation. Creating or loading sets _TypeCarte and the working selector set _Selecteurs, and
 * fixes _OptionCarteSelect, whose runtime type later decides whether fidelity rules, point rules
 * or neither are validated. Both opening paths subscribe to the hosting form's Shown event, so
 * controls are filled by _Affecte and _ControlAffichage only once the window is displayed.
 * CheckData gathers every error before returning instead of stopping at the first one.
 */
using LoadResources;
using Parametre;
using ExtractionWindow;
using GestionBase.ClassWrite;
using Listes;
using torbeZo;
using RepCommon;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TemplateRecord;

namespace Clients.Carte
{
	public partial class ParamTypeCarteModif : RecordTClassWrite
	{
		/// <summary>
		/// Record being edited: a new instance in creation, the loaded instance in modification;
		/// DataLoaded reads its ParamObject to rebuild the card option.
		/// </summary>
		TTypeCarte _TypeCarte = null;

		/// <summary>
		/// Card option in use; CheckData runs the fidelity branch only for a TFidelite and the
		/// point branch only for a TPoint, any other type gets just the common checks.
		/// </summary>
		private TOptionCarte _OptionCarteSelect;

		/// <summary>
		/// Selector set edited by the form: an empty new collection in creation, or the result of
		/// Clone() on the loaded record's Selecteurs in modification.
		/// </summary>
		private TSelecteurs _Selecteurs;

		/// <summary>
		/// When true at validation time, CheckData flags vTabTypeCarte and refuses the save.
		/// </summary>
		private bool _ErreurCoherence = false;

		/// <summary>
		/// Hotspots that CheckData adds for list and tab errors; CheckData calls _SuppErreur first
		/// so earlier marks are handled before a new pass.
		/// </summary>
		private List<AvForm.VCtrlHotSpot> _ListeErreur = new List<AvForm.VCtrlHotSpot>();

		#region Variables propres au Designer

		private LienSGBDM.UIs.SchemaTextBox vLibelle;
		private MelnoBex.VLabel vLabel1;
		private MelnoBex.VLabel vLabel2;
		private MelnoBex.AvComboBoxEnum avTypeCarte;
		private MelnoBex.VTabControl vTabTypeCarte;
		private MelnoBex.VTabPage vCommun;
		private MelnoBex.VTabPage vRemise;
		private MelnoBex.VTabPage vFidelite;
		private MelnoBex.VTabPage vPoint;
		private MelnoBex.VTextBox vEncodage;
		private MelnoBex.VCheckBox vCheckCodage;
		private MelnoBex.VCheckBox vCheckAutoEdite;
		private MelnoBex.AvComboBoxEnum avValidite;
		private MelnoBex.VLabel vLabel3;
		private MelnoBex.VNumericUpDown vNumericNbj;
		private MelnoBex.VTextBox vScriptDate;
		private MelnoBex.VLabel vFix;
		private MelnoBex.VLabel vNbj;
		private MelnoBex.VTextBox vMessageFin;
		private MelnoBex.VLabel vLabel4;
		private MelnoBex.VTabPage vFiltre;
		private MelnoBex.VCheckBox vCheckFiltre;
		private MelnoBex.VLabel vLabel5;
		private MelnoBex.VNumericUpDown vNumericRemise;
		private MelnoBex.AvComboBoxEnum avFideliteDeclancheur;
		private MelnoBex.VLabel vLabel6;
		private MelnoBex.VCheckBox vCheckSansSolde;
		private MelnoBex.VNumericUpDown vFidelitePaliers;
		private Listes.BListView ListeFideliteSeuil;
		private Listes.BColumnHeader bColumnHeader1;
		private Listes.BColumnHeader bFideliteSeuil;
		private MelnoBex.VTabControl vFideliteCalcul;
		private MelnoBex.VTabPage vTabFildeliteCAvantage;
		private MelnoBex.VTabPage vFideliteAvantage;
		private MelnoBex.VSeparator vSeparator1;
		private MelnoBex.VCheckBox vFideliteRepate;
		private MelnoBex.AvComboBoxEnum avFideliteAvantage;
		private MelnoBex.VCheckBox vFideliteCadeaux;
		private MelnoBex.VTabControl vFideliteTabAvantage;
		private MelnoBex.VTabPage vFideliteTabCadeaux;
		private MelnoBex.VTabPage vFideliteTabP100;
		private MelnoBex.VTabPage vFideliteTabMontanFix;
		private MelnoBex.VTabPage vFideliteTabMessage;
		private MelnoBex.VTabPage vFideliteTabSArticle;
		private MelnoBex.VTextBox vMessageTicket;
		private Listes.BListView ListeFideliteCadeaux;
		private MelnoBex.VSplitContainer vSplitContainer1;
		private Browse.BrowseClassWrites TWListeFideliteCadeaux;
		private MelnoBex.VCheckBox vEnChequeP100;
		private Listes.BListView ListFidelitePourcentage;
		private MelnoBex.VCheckBox vEnChequeMontant;
		private Listes.BListView ListFideliteMontant;
		private MelnoBex.Templates.VButtonTemplate vBFASup;
		private MelnoBex.Templates.VButtonTemplate vBFAModif;
		private MelnoBex.Templates.VButtonTemplate vBFACreate;
		private Browse.BrowseClassWrites TWListeFideliteArticle;
		private MelnoBex.Templates.VButtonTemplate vBFCSup;
		private MelnoBex.Templates.VButtonTemplate vBFCModif;
		private MelnoBex.Templates.VButtonTemplate vBFCCreate;
		private MelnoBex.VTabControl vPointCalcul;
		private MelnoBex.VTabPage vTabPointCAvantage;
		private MelnoBex.VCheckBox vPointRepate;
		private MelnoBex.VNumericUpDown vPointPaliers;
		private MelnoBex.VLabel vLabel15;
		private MelnoBex.VSeparator vSeparator3;
		private MelnoBex.AvComboBoxEnum avPointDeclancheur;
		private MelnoBex.VLabel vLabel14;
		private MelnoBex.VTabPage vPointAvantage;
		private Listes.BListView ListePointSeuil;
		private Listes.BColumnHeader bColumnHeader13;
		private Listes.BColumnHeader bPointSeuil;
		private Listes.BColumnHeader bColumnHeader12;
		private MelnoBex.VCheckBox vPointMontant;
		private MelnoBex.VCheckBox vPointCadeaux;
		private MelnoBex.VTabControl vPointTabAvantage;
		private MelnoBex.VTabPage vPointTabCadeaux;
		private MelnoBex.Templates.VButtonTemplate vBPCSup;
		private MelnoBex.Templates.VButtonTemplate vBPCModif;
		private MelnoBex.Templates.VButtonTemplate vBPCCreate;
		private Browse.BrowseClassWrites TWListePointCadeaux;
		private MelnoBex.VTabPage vPointTabMontant;
		private Listes.BListView ListPointMontant;
		private Listes.BColumnHeader bColumnHeader15;
		private Listes.BColumnHeader bColumnHeader16;
		private MelnoBex.VCheckBox vEnChequeCadeaux;
		private Listes.BColumnHeader bColumnHeader17;
		private MelnoBex.VLabel vLabel8;
		private Listes.BColumnHeader bPalier2;
		private Listes.BColumnHeader bColumnHeader3;
		private Listes.BColumnHeader bColumnHeader4;
		private Listes.BColumnHeader bColumnHeader2;
		private Listes.BColumnHeader bColumnHeader5;
		private Listes.BColumnHeader bColumnHeader9;
		private Listes.BColumnHeader bColumnHeader8;
		private Listes.BColumnHeader bColumnHeader6;
		private Listes.BColumnHeader bColumnHeader7;
		private Listes.BColumnHeader bColumnHeader10;
		private Listes.BColumnHeader bType;
		private Listes.BColumnHeader bValeur;
		private MelnoBex.VTabPage vmMagasin;
		private AvControl.AvMultiMag avMultiMagasin;
		private MelnoBex.VNumericUpDown vNCreationCarte;
		private MelnoBex.VLabel vLabel10;
		private ExtractionWindow.FrontEndFilterComponent extractComponent1;
		private MelnoBex.VLabel vLabel7;
		private MelnoBex.VCheckBox vCheckSansRemise;
		private MelnoBex.VButton vSModele;
		private MelnoBex.VCheckBox vCheckArtErr;
		private MelnoBex.VTabPage vTArrondi;
		private Parametrage.Controls.ControlArrondi controlArrondi1;
		private MelnoBex.Templates.VButtonTemplate vSuppPoint;
		private MelnoBex.Templates.VButtonTemplate vAddPoint;
		private MelnoBex.VCheckBox vCheckAutoChange;
		private MelnoBex.VCheckBox vCheckCompteur;
		private MelnoBex.VCheckBox vCheckCadeuxSup;
		private MelnoBex.VCheckBox vCheckResetFidelite;
		private MelnoBex.VCheckBox vCheckResetPoint;
		private MelnoBex.VCheckBox vCheckResetPointPoint;
		private MelnoBex.VCheckBox vPointPourcentage;
		private Listes.BListView ListPointPourcentage;
		private MelnoBex.VTabPage vPointTabPourcentage;
		private MelnoBex.Templates.VButtonTemplate vSuppPointP;
		private MelnoBex.Templates.VButtonTemplate vAddPointP;
		private MelnoBex.VCheckBox vEnChequeCadeauxP;
		private Listes.BColumnHeader bColumnHeader11;
		private Listes.BColumnHeader bColumnHeader14;
		private MelnoBex.VCheckBox vCheckForcedef;
		private AvControl.CustomReportDefParam customReportDefParam1;
		private MelnoBex.VLabel vLabel9;
		private MelnoBex.VCheckBox vCheckdebitapresf;
		private MelnoBex.VCheckBox vCheckdebitapresp;
		private MelnoBex.VCheckBox vCheckPointFlottant;
		private MelnoBex.VNumericUpDown vNumericMois;
		private MelnoBex.VLabel vLabel11;
		private MelnoBex.VCheckBox vCheckVenteEnPoint;
		private MelnoBex.VLabel vLabel12;
		private MelnoBex.VNumericUpDown vAPoint;
		private MelnoBex.VNumericUpDown vPointMin;
		private MelnoBex.VCheckBox vVenteUniqueEnPoint;
		private MelnoBex.VLabel vLabel13;
		private MelnoBex.VNumericUpDown vCptMin;
		private ExtractionWindow.FiltreBouton filtreBouton1;
		private MelnoBex.VLabel vLabel16;


		private IContainer components;

		#endregion

		public ParamTypeCarteModif()
		{
			// Must run first: every following line uses controls that InitializeComponent creates.
			InitializeComponent();

			// Each editable list gets a numeric entry control; ListPointPourcentage additionally
			// gets a percentage control.
			ListeFideliteSeuil.ControlSaisies.Add(new AvTextBox.AvRControlNumerique());
			ListeFideliteCadeaux.ControlSaisies.Add(new AvTextBox.AvRControlNumerique());
			ListePointSeuil.ControlSaisies.Add(new AvTextBox.AvRControlNumerique());
			ListFideliteMontant.ControlSaisies.Add(new AvTextBox.AvRControlNumerique());
			ListFidelitePourcentage.ControlSaisies.Add(new AvTextBox.AvRControlNumerique());
			ListPointMontant.ControlSaisies.Add(new AvTextBox.AvRControlNumerique());
			ListPointPourcentage.ControlSaisies.Add(new AvTextBox.AvRControlNumerique());
			ListPointPourcentage.ControlSaisies.Add(new AvTextBox.AvRControlP100());

			// Row formatters: article rows fill three columns, gift rows two, and fidelity and
			// point gifts share the same formatter.
			TWListeFideliteArticle.AppelLigneParLigne = _FormatArticle;
			TWListeFideliteCadeaux.AppelLigneParLigne = _FormatCadeau;
			TWListePointCadeaux.AppelLigneParLigne = _FormatCadeau;

			// bType shows the TypeSelecteur enum through the generic enum formatter, while bValeur
			// uses _PValeur, which expects the two-element value/type array that _FormatArticle
			// puts in column 2.
			bType.procStyle = ProcedureFormatage.CEnum<TypeSelecteur>.PEnum;
			bValeur.procStyle = _PValeur;

			// The translated tooltip lists the placeholders accepted by the date script box.
			vToolTip.SetToolTip(this.vScriptDate, LoadPack.Translate("<Day> Jour en cours\n<EndDay> Dernier jour du mois en cours\n<Month> Mois en cours\n<Year> Année en cours\n<YearPlus1> Année en cours + 1"));
		}

		private void _FormatCadeau(TClassWrites ClassWrites, TClassWrite ClassWrite, BListViewItem Ligne)
		{
			// The cast assumes every row of these lists is a TSelecteur; column 1 receives the raw
			// Donnee with no formatting.
			Ligne.data[0].donnee = (ClassWrite as TSelecteur).Libelle;
			Ligne.data[1].donnee = (ClassWrite as TSelecteur).Donnee;
		}

		private void _FormatArticle(TClassWrites ClassWrites, TClassWrite ClassWrite, BListViewItem Ligne)
		{
			Ligne.data[0].donnee = (ClassWrite as TSelecteur).Libelle;
			// Column 1 gets the type wrapped in a one-element array, and column 2 the value
			// followed by the type, in the order _PValeur reads them as Reader[0] and Reader[1].
			Ligne.data[1].donnee = new object[] { (ClassWrite as TSelecteur).Type };
			Ligne.data[2].donnee = new object[] { (ClassWrite as TSelecteur).Donnee, (ClassWrite as TSelecteur).Type };
		}

		/// <summary>
		/// Reader[0] must be a boxed decimal and Reader[1] a TypeSelecteur. Percentages are stored
		/// as whole percent values and divided by 100 because the "p" format multiplies by 100: 15
		/// becomes 0.15 and shows as about "15.00 %", depending on culture. Other types use the
		/// user's decimal count, so with TailleDecimal 2 the value 12.5 shows as "12.50".
		/// </summary>
		private String _PValeur(TemplateObjet.ParamsControl.IParamsValues UserParam, IDonneeTransform IDonneeTransform, Object[] Reader)
		{
			if ((TypeSelecteur)Reader[1] == TypeSelecteur.Pourcentage)
				return String.Format("{0:p}", (decimal)Reader[0] / 100);
			return String.Format("{0:n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal + "}", (decimal)Reader[0]);
		}

		protected override string GetSQLTableName()
		{
			return "typecarte";
		}

		protected override TClassWrite CreationTClassWrite()
		{
			// A new empty selector set is created alongside the record so the form never works
			// with a null _Selecteurs.
			_TypeCarte = new TTypeCarte();
			_Selecteurs = new TSelecteurs();
			return _TypeCarte;
		}

		protected override TClassWrite ModificationTClassWrite(RepGestionSQL.SQLDirectReader LoadingTraitment)
		{
			// The record key is _Reference read as a string; if _Reference is not a string, the
			// key passed is null.
			_TypeCarte = TTypeCarte.CreateTypeCarte(_Reference as string, LoadingTraitment);
			_Selecteurs = (TSelecteurs)_TypeCarte.Selecteurs.Clone();
			return _TypeCarte;
		}

		protected override string GetTitleOnCreate()
		{
			return LoadPack.Translate("Création d'un type de carte");
		}

		protected override string GetTitleOnUpdate()
		{
			return LoadPack.Translate("Modification d'un type de carte");
		}

		protected override void OnOpeningCreation()
		{
			base.OnOpeningCreation();
			// In creation the filter uses a plain list of model and category tables, whereas
			// DataLoaded sets a query joined from the code table.
			extractComponent1.FilterQuery("FROM modele, critmod, categorie1, categorie2, categorie3, categorie4, niveau1, niveau2, niveau3, niveau4, marque, sous_famille, collection, saison");
			// The default option makes CheckData skip both the fidelity and point branches until
			// something replaces it.
			_OptionCarteSelect = new TOptionCarte();
			// FindForm only returns a form once this control is parented in one; the handler runs
			// when that form is first shown.
			FindForm().Shown += new EventHandler(ParamTypeCarteModif_Shown);
		}

		protected override bool CheckData()
		{
			// Error marks from the previous pass are cleared before any new ones are created.
			_SuppErreur();

			// BResult collects failures instead of returning early, so every faulty control is
			// marked in the same pass.
			bool BResult = true;

			if (vLibelle.Text == "")
			{
				new AvForm.VCtrlHotSpot(vLibelle, 150994945);
				BResult = false;
			}
			// ControlSaisie returning true is treated as an error in the shop selection.
			if (avMultiMagasin.ControlSaisie(true))
				BResult = false;

			if (_OptionCarteSelect is TFidelite)
			{
				// With Pas_de_partage as trigger, none of the fidelity thresholds, advantages or
				// gifts are checked.
				if ((Declancheur)avFideliteDeclancheur.SelectedItem != Declancheur.Pas_de_partage)
				{
					// AnnuleSaisie is called on each list before its Items are read below.
					ListeFideliteSeuil.AnnuleSaisie();
					ListFideliteMontant.AnnuleSaisie();
					ListFidelitePourcentage.AnnuleSaisie();
					ListeFideliteCadeaux.AnnuleSaisie();

					// A step count of zero is refused whenever a trigger is active.
					if (vFidelitePaliers.ValueInt == 0)
					{
						new AvForm.VCtrlHotSpot(vFidelitePaliers, 150994945);
						BResult = false;
					}

					// Thresholds in column 1 must be nonzero and distinct. For thresholds 100,
					// 200, 100, the third row hits the duplicate, one hotspot is added and the
					// loop stops there.
					Dictionary<decimal, bool> vSeuil = new Dictionary<decimal, bool>();
					decimal d;
					for (int i = 0; i < ListeFideliteSeuil.Items.Count; ++i)
					{
						d = Convert.ToDecimal(ListeFideliteSeuil.Items[i].data[1].donnee);
						if (vSeuil.ContainsKey(d) || d == decimal.Zero)
						{
							_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListeFideliteSeuil, 150994977));
							BResult = false;
							break;
						}
						vSeuil.Add(d, true);
					}

					// Only the list matching the chosen advantage is checked; both percentage
					// kinds share ListFidelitePourcentage, and Sur_Article has no check here.
					switch ((Avantage)avFideliteAvantage.SelectedItem)
					{
						case Avantage.Montant:
							{
								Dictionary<decimal, bool> vMontant = new Dictionary<decimal, bool>();
								decimal m;
								for (int i = 0; i < ListFideliteMontant.Items.Count; ++i)
								{
									m = Convert.ToDecimal(ListFideliteMontant.Items[i].data[1].donnee);
									if (vMontant.ContainsKey(m) || m == decimal.Zero)
									{
										_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListFideliteMontant, 150994977));
										BResult = false;
										break;
									}
									vMontant.Add(m, true);
								}
							}
							break;
						case Avantage.Pourcentage100:
						case Avantage.Pourcentage:
							{
								Dictionary<decimal, bool> vPourcentage = new Dictionary<decimal, bool>();
								decimal p;
								for (int i = 0; i < ListFidelitePourcentage.Items.Count; ++i)
								{
									p = Convert.ToDecimal(ListFidelitePourcentage.Items[i].data[1].donnee);
									if (vPourcentage.ContainsKey(p) || p == decimal.Zero)
									{
										_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListFidelitePourcentage, 150994977));
										BResult = false;
										break;
									}
									vPourcentage.Add(p, true);
								}
							}
							break;
						case Avantage.Message:
							if (vMessageTicket.Text == "")
							{
								new AvForm.VCtrlHotSpot(vMessageTicket, 150994945);
								BResult = false;
							}
							break;
						case Avantage.Sur_Article:
							break;
					}

					// With gifts enabled, the gift selector list must not be empty, and the gift
					// threshold list is checked separately for nonzero, distinct values; both
					// checks run even if the first one fails.
					if (vFideliteCadeaux.Checked)
					{
						if (TWListeFideliteCadeaux.ClassWrites.Count == 0)
						{
							_ListeErreur.Add(new AvForm.VCtrlHotSpot(TWListeFideliteCadeaux, 150994977));
							BResult = false;
						}
						Dictionary<decimal, bool> vCadeaux = new Dictionary<decimal, bool>();
						decimal c;
						for (int i = 0; i < ListeFideliteCadeaux.Items.Count; ++i)
						{
							c = Convert.ToDecimal(ListeFideliteCadeaux.Items[i].data[1].donnee);
							if (vCadeaux.ContainsKey(c) || c == decimal.Zero)
							{
								_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListeFideliteCadeaux, 150994977));
								BResult = false;
								break;
							}
							vCadeaux.Add(c, true);
						}
					}
				}
			}
			else if (_OptionCarteSelect is TPoint)
			{
				// The point branch follows the same pattern as the fidelity branch, and nothing is
				// checked when the trigger is Pas_de_partage.
				if ((Declancheur)avPointDeclancheur.SelectedItem != Declancheur.Pas_de_partage)
				{
					ListePointSeuil.AnnuleSaisie();
					ListPointMontant.AnnuleSaisie();
					ListPointPourcentage.AnnuleSaisie();
					TWListePointCadeaux.AnnuleSaisie();

					if (vPointPaliers.ValueInt == 0)
					{
						new AvForm.VCtrlHotSpot(vPointPaliers, 150994945);
						BResult = false;
					}

					// Column 1 threshold and column 2 step are checked independently, each nonzero
					// and distinct. Rows (100, 10) and (200, 10) fail on the second row's step,
					// even though its threshold is new.
					Dictionary<decimal, bool> vSeuil = new Dictionary<decimal, bool>();
					Dictionary<decimal, bool> vPalier = new Dictionary<decimal, bool>();
					decimal s, p;
					for (int i = 0; i < ListePointSeuil.Items.Count; ++i)
					{
						s = Convert.ToDecimal(ListePointSeuil.Items[i].data[1].donnee);
						p = Convert.ToDecimal(ListePointSeuil.Items[i].data[2].donnee);
						if (vSeuil.ContainsKey(s) || s == decimal.Zero)
						{
							_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListePointSeuil, 150994977));
							BResult = false;
							break;
						}
						vSeuil.Add(s, true);

						if (vPalier.ContainsKey(p) || p == decimal.Zero)
						{
							_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListePointSeuil, 150994977));
							BResult = false;
							break;
						}
						vPalier.Add(p, true);
					}

					// Unlike the threshold lists, this list holds its two checked values in
					// columns 0 and 1, each of which must be nonzero and distinct.
					if (vPointMontant.Checked)
					{
						Dictionary<decimal, bool> vMontant = new Dictionary<decimal, bool>();
						Dictionary<decimal, bool> vPointValeur = new Dictionary<decimal, bool>();
						decimal m, pv;
						for (int i = 0; i < ListPointMontant.Items.Count; ++i)
						{
							m = Convert.ToDecimal(ListPointMontant.Items[i].data[0].donnee);
							pv = Convert.ToDecimal(ListPointMontant.Items[i].data[1].donnee);
							if (vMontant.ContainsKey(m) || m == decimal.Zero)
							{
								_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListPointMontant, 150994977));
								BResult = false;
								break;
							}
							vMontant.Add(m, true);

							if (vPointValeur.ContainsKey(pv) || pv == decimal.Zero)
							{
								_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListPointMontant, 150994977));
								BResult = false;
								break;
							}
							vPointValeur.Add(pv, true);
						}
					}

					// Same rule as the amount list, applied to the percentage list's columns 0 and
					// 1.
					if (vPointPourcentage.Checked)
					{
						Dictionary<decimal, bool> vMontant = new Dictionary<decimal, bool>();
						Dictionary<decimal, bool> vPointValeur = new Dictionary<decimal, bool>();
						decimal m, pv;
						for (int i = 0; i < ListPointPourcentage.Items.Count; ++i)
						{
							m = Convert.ToDecimal(ListPointPourcentage.Items[i].data[0].donnee);
							pv = Convert.ToDecimal(ListPointPourcentage.Items[i].data[1].donnee);
							if (vMontant.ContainsKey(m) || m == decimal.Zero)
							{
								_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListPointPourcentage, 150994977));
								BResult = false;
								break;
							}
							vMontant.Add(m, true);

							if (vPointValeur.ContainsKey(pv) || pv == decimal.Zero)
							{
								_ListeErreur.Add(new AvForm.VCtrlHotSpot(ListPointPourcentage, 150994977));
								BResult = false;
								break;
							}
							vPointValeur.Add(pv, true);
						}
					}

					// Point gifts need at least one gift selector; unlike the fidelity branch, no
					// gift threshold list is checked here.
					if (vPointCadeaux.Checked)
						if (TWListePointCadeaux.ClassWrites.Count == 0)
						{
							_ListeErreur.Add(new AvForm.VCtrlHotSpot(TWListePointCadeaux, 150994977));
							BResult = false;
						}
				}
			}

			// Checked after both branches, so a coherence error blocks saving whatever the option
			// type is.
			if (_ErreurCoherence)
			{
				_ListeErreur.Add(new AvForm.VCtrlHotSpot(vTabTypeCarte, 150994977));
				BResult = false;
			}

			return BResult;
		}

		protected override void DataLoaded(object LoadedData)
		{
			// The label and report format come from the object passed in, while the option is
			// rebuilt from the _TypeCarte field set when the record was loaded.
			TTypeCarte TypeCarte = (TTypeCarte)LoadedData;
			vLibelle.Text = TypeCarte.Libelle;

			customReportDefParam1.SelectedUID = TypeCarte.FormatDefUID;
			// In modification the filter starts from the code table and left-joins criteria and
			// models, unlike the table list used in creation.
			extractComponent1.FilterQuery("FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele)");

			// Null, empty or "%nil%" all mean no stored option, and each gives a default
			// TOptionCarte. Any other text is deserialized as a SerialiseurOption, and its
			// OptionCarte becomes the option whose runtime type drives CheckData.
			if (_TypeCarte.ParamObject == null || _TypeCarte.ParamObject == "" || _TypeCarte.ParamObject == "%nil%")
			{
				_OptionCarteSelect = new TOptionCarte();
			}
			else
			{
				_OptionCarteSelect = TemplateObjet.SerializableXml<SerialiseurOption>.LoadFromXML(_TypeCarte.ParamObject).OptionCarte;
			}

			// As in creation, filling the controls is deferred to the form's Shown event.
			FindForm().Shown += new EventHandler(ParamTypeCarteModif_Shown);
		}

		void ParamTypeCarteModif_Shown(object sender, EventArgs e)
		{
			// _Affecte runs before _ControlAffichage, and focus goes to the label box only after
			// both have run.
			_Affecte();
			_ControlAffichage();
			vLibelle.Focus();
		}
	}
}

/*
 * Holds the running state of a point-of-sale entry and loads everything the sale needs before its
 * form opens. _Vente_ApresParentReactive first sends a login record to the replicator and, only on
 * an accepted answer, calls _Run, which reads the sale header into InfoVente and packs the
 * currencies, tax group, payment types, card handlers and edited ticket into a sixteen-slot array
 * handed to OVentesFormLoad. Both total setters recompute the debit under _Mutex. The remaining
 * handlers refuse to close the form while a sale cannot be cancelled, decide which list cells may
 * be edited, toggle the client card and finish background steps such as adding a sub-family line,
 * taking a voucher or closing the entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Browse;
using DesignProgress;
using GestionBase;
using GestionBase.ClassWrite;
using GestionBase.ClassWrite.StuctureTable;
using GestionVte;
using GestionVte.Lot.GestionPromo;
using GestionVteBis.Cartepaiement;

using LienSGBDM;
using Listes;
using ProtConcert;
using RepClient;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using MessageLog = RepGestionBase.Utilitaire.MessageLog;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using quaveZa;
using norteRo;
using GestionBase.ClassWrite.StuctureTable;
using Ventes.HtmlFormat;
using logger;
using System.Net.Sockets;

namespace Ventes
	{
	#region class Ovente
	/// <summary>
	/// Description résumée de FVentes.
	/// </summary>
	public partial class OVentes : AvSaisie.Lieur.IOVentes
		{
		#region déclaration de variables
		/// <summary>
		/// Keeps only the first two characters of the translated text, so the translation must be
		/// at least two characters long or the type fails to initialise.
		/// </summary>
		public static readonly string Abandon = LoadResources.LoadPack.Translate("AB Abandon de la saisie en cours").Substring(0, 2);
		/// <summary>
		/// Liste des types de cartes
		/// </summary>
		public static List<TTypeCarte> LTypeCartes = new List<TTypeCarte>();

		internal EditBoxQte _EditBoxQte = new EditBoxQte();

		/// <summary>
		/// Default end-of-transaction code; _Run replaces it with the upper-cased type_reg of the
		/// payment whose flag marks the end of a transaction.
		/// </summary>
		public string FinTransaction = "FT";

		/// <summary>
		/// Type name in "type, assembly" form, read and replaced through PluginVente.
		/// </summary>
		private string _PluginVente = "Ventes.StandardVentes,Ventes";

		private long _MaxNDebit = 1L;

		/// <summary>
		/// Filled from the sale header row in _Run before any of the dependent objects are loaded.
		/// </summary>
		public readonly InfoVente InfoVente = new InfoVente();

		/// <summary>
		/// Helpers for the HTML panels that show seller, client, debit code, card, alerts, payments
		/// and vouchers.
		/// </summary>
		private HTMLVendeur _HTMLVendeur = new HTMLVendeur();
		private HTMLClient _HTMLClient = new HTMLClient();
		private HTMLCodeDebit _HTMLCodeDebit = new HTMLCodeDebit();
		private HTMLCarte _HTMLCarte = new HTMLCarte();
		private HTMLAlerte _HTMLAlerte = new HTMLAlerte();
		private HTMLReglement _HTMLReglement = new HTMLReglement();
		private HTMLBons _HTMLBons = new HTMLBons();

		/// <summary>
		///  Object de synchronisation globale
		/// </summary>
		private readonly object _Mutex = new object();

		/// <summary>
		/// Passed as ContextData to the login job in _Vente_ApresParentReactive, where it is
		/// serialised to XML for the replicator.
		/// </summary>
		private MessageLog.MsgLogin _MsgJournee = new MessageLog.MsgLogin();

        /// <summary>
        /// Empty or null for a new sale; a ticket line number here puts the form in modification
        /// mode, and _Run then reloads that ticket.
        /// </summary>
        private string _No_LigVte = "";

		/// <summary>
		/// Image order sets the indices used by the styles: 0 is the update-OK icon, 1 the
		/// update-error icon.
		/// </summary>
		private System.Windows.Forms.ImageList _ImageList = new System.Windows.Forms.ImageList();

		/// <summary>
		/// Error style points at image 1 and the OK style at image 0 of _ImageList.
		/// </summary>
		private BStyle _bErr = new BStyle();
		private BStyle _bOk = new BStyle();
		private Dictionary<string, int> _DicStock = new Dictionary<string, int>();

		public bool ActionModification = true;

		/// <summary>
		/// Current seller number and display name.
		/// </summary>
		private string _No_Vendeur="";
		private string _VendeurName="";
		#endregion

		#region Propriété

		public bool Validation
			{
			get{return _Validation;}
			set{_Validation=value;}
			}

		public bool Correction
			{
			get{return _Correction;}
			set{_Correction=value;}
			}

		public bool ModificationClient
			{
			get{return _ModificationClient;}
			set{_ModificationClient = value;}
			}

		/// <summary>
		/// True when a ticket line number is set, whether from an existing ticket being modified or
		/// from a reload.
		/// </summary>
		public bool EnModif
			{
			get
				{
				return _No_LigVte != "" && _No_LigVte != null;
				}
			}
		/// <summary>
		/// Setting the payment total recomputes the remaining debit under _Mutex so that both
		/// values change together; with details of 50 and payments of 20 the debit becomes 30. The
		/// getter does not lock.
		/// </summary>
		public decimal TotalReg
			{
			get
				{
				return _TotalReg;
				}
			set
				{
				lock (_Mutex)
					{
					_TotalReg = value;
					_TotalDebit = _TotalDetVte - _TotalReg;
					}
				}
			}
		/// <summary>
		/// Mirrors TotalReg: a new detail total also recomputes the debit as detail total minus
		/// payments, under the same lock.
		/// </summary>
		public decimal TotalDetVte
			{
			get
				{
				return _TotalDetVte;
				}
			set
				{
				lock (_Mutex)
					{
					_TotalDetVte = value;
					_TotalDebit = _TotalDetVte - _TotalReg ;
					}
				}
			}
		/// <summary>
		/// Read-only; only changes through the TotalReg and TotalDetVte setters shown here.
		/// </summary>
		public decimal TotalDebit
			{
			get
				{
				return _TotalDebit ;
				}
			}
		public decimal RenduMonnaies
			{
			get
				{
				return _RenduMonnaies ;
				}
			}
		public string PluginVente
			{
			get
				{
				return _PluginVente;
				}
			set
				{
				_PluginVente = value;
				}
			}
		#endregion
		#region constructeur/destructeur
		/// <summary>
		/// Refuses to build the controller when no default sales tax is configured, because loading
		/// then needs a default tax group.
		/// </summary>
		public OVentes()
			{
			if (ParamVente.OptionVente.TaxeVenteDefaut == "")
				{
				throw new UEG_Exception(150994989, LoadResources.LoadPack.Translate("la taxe par défaut"));
				}
			// 32x32 icons at 32-bit depth with a transparent background.
			_ImageList.ColorDepth=System.Windows.Forms.ColorDepth.Depth32Bit;
			_ImageList.ImageSize=new Size(32,32);
			_ImageList.TransparentColor=Color.Transparent;
			_ImageList.Images.Add(LoadResources.LoadPack.Images("MiseJourOK"));
			_ImageList.Images.Add(LoadResources.LoadPack.Images("MiseJourErr"));

			_bErr.BackColor=Color.White;
			_bErr.CadreColor=Color.Black;
			_bErr.Font=new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			_bErr.ForeColor=SystemColors.ControlText;
			_bErr.IconPackImg=null;
			_bErr.IconSize=32;
			_bErr.ImageIndex=1;
			_bErr.SelectBackColor=SystemColors.Highlight;
			_bErr.SelectFont=new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			_bErr.SelectForeColor=SystemColors.ControlText;

			_bOk.BackColor=Color.White;
			_bOk.CadreColor=Color.Black;
			_bOk.Font=new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			_bOk.ForeColor=SystemColors.ControlText;
			_bOk.IconPackImg=null;
			_bOk.IconSize=32;
			_bOk.ImageIndex=0;
			_bOk.SelectBackColor=SystemColors.Highlight;
			_bOk.SelectFont=new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			_bOk.SelectForeColor=SystemColors.ControlText;
			}
		#endregion
		#region Archi

		/// <summary>
		/// Closing during an active sale first tries to cancel the debit; on success the phase
		/// returns to waiting and the form closes, otherwise the close is cancelled so the sale is
		/// kept. A close already cancelled by another handler is left alone.
		/// </summary>
		private void OVentes_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
			{
			if (_PhaseDeVente != PhaseDeVente.EnAttente && !e.Cancel)
				{
				if (AnnulationDebit(true))
					{
					_PhaseDeVente = PhaseDeVente.EnAttente;
					}
				else
					{
					e.Cancel = true;
					return;
					}
				}
			}
		/// <summary>
		/// Turns off sale mode on the customer display, asks a still-running keyboard process to
		/// close its main window and unsubscribes from keyboard changes; any error is logged as a
		/// warning and not rethrown.
		/// </summary>
		private void OVentes_FormClosed(object sender, FormClosedEventArgs e)
			{
			// Reinit l'afficheur
			try
				{
				ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.ModeVente = false;

				if( _ProcessClaviers != null && !_ProcessClaviers.HasExited )
					{
					_ProcessClaviers.CloseMainWindow();
					}
				ParamVente.ChangementDeClavier  -= new EventHandler(ParamVente_ChangementDeClavier);
				}
			catch( Exception Err )
				{
				ULog.AppLog.Warning( new UEG_Exception( Err, 16777264 ) );
				}
			}

		/// <summary>
		/// Regarde si la vente a été modifier
		/// </summary>
		/// <returns>true si elle a ètè modifié false sinon</returns>
		public bool Modif()
			{
			// False when no debit is in progress; otherwise the debit's own modified flag.
			return ( _DebitEncours != null && _DebitEncours.IsGetModif() );
			}

		#endregion

		/// <summary>
		/// Runs the load as a background Traitment. Slots of the returned array: 0 double currency
		/// or null, 1 default tax group, 2 change return, 3 till balance, 4 automatic cheque
		/// settings, 5 and 6 edited ticket and its seller (null for a new sale), 7 abandon payment,
		/// 8 main currency, 9 promotions, 10 prepaid card handler, 11 and 12 internal card payment
		/// and its cancellation, 13 and 14 internal card payments, 15 sale management.
		/// </summary>
		private void _Run()
			{
			Traitment	Tr = new Traitment();
			Tr.TraitmentProc +=
				delegate (Traitment Source, ProgressStats Stats)
				{
				ContexteMetier SgbmClone = new ContexteFrontEnd(Source);
				SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions);
				Reader.ContextData = Source.ContextData;
				Reader.RawTraitement +=
					delegate (SQLDirectReader iReader)
					{
					// Locks the controller while InfoVente and the shared state are filled.
					lock (this)
						{
						// Quotes in the sale number are doubled so it stays a SQL string literal,
						// and a null number becomes an empty string. The reads below expect the
						// store fragment to supply four columns, positions 2 to 5, so that symbole
						// is at 6.
						SQLDirectReader EntVte = new SQLDirectReader(iReader.SQLConnection,
							string.Format(
							"SELECT e.date_vte, e.caisse, {0},"
							+ "mo.symbole, "
							+ "m.no_magasin, "
							+ "m.no_monnaies, "
							+ "m.no_double_monnaie, "
							+ "m.no_pays, "
							+ "mo.nom, "
							+ "s.ordrecheque, "
							+ "e.cloture, "
							+ "e.findejournee "
							+ "FROM entvte AS e "
							+ "LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) "
							+ "LEFT JOIN societe AS s ON (s.no_societe = m.no_societe) "
							+ "LEFT JOIN monnaies AS mo ON(mo.no_monnaies = m.no_monnaies) "
							+ "WHERE e.no_entvte = '{1}'",
							ProcedureFormatage.ChampSqlMagasin("m", "s"),
							(InfoVente.No_EntVte ?? "").Replace("'", "''")));
						EntVte.DatasTraitment +=
							delegate (SQLDirectReader _iReader, SQLReaderResult iSqlDataResult)
							{
							// A missing sale header stops the whole load with an error carrying
							// the sale number.
							if (!iSqlDataResult.DataReader.Read())
								{
								throw new UEG_Exception(285212710, InfoVente.No_EntVte);
								}
							#region Infos Vente
							_iReader.CancelCheck();
							InfoVente.Date_Vte = iSqlDataResult.DataReader.GetDateTime(0);
							InfoVente.Caisse = iSqlDataResult.DataReader.GetInt32(1);
							// Informations sur le magasin
							InfoVente.Code_Magasin = iSqlDataResult.DataReader.GetInt32(2);
							InfoVente.NomMagasin = iSqlDataResult.DataReader.GetString(3);
							InfoVente.VilleMagasin = iSqlDataResult.DataReader.GetString(4);
							InfoVente.NomSociete = iSqlDataResult.DataReader.GetString(5);
							// Informations sur les monnaies principales
							InfoVente.SymboleMonetaire = iSqlDataResult.DataReader.GetString(6);
							InfoVente.No_Magasin = iSqlDataResult.DataReader.GetString(7);
							InfoVente.No_Monnaies = iSqlDataResult.DataReader.GetString(8);
							// Position 9, the double currency, is read by name further down
							// instead of by index.
							InfoVente.No_Pays = iSqlDataResult.DataReader.GetString(10);
							InfoVente.NomMonnaies = iSqlDataResult.DataReader.GetString(11);
							InfoVente.OrdreCheque = iSqlDataResult.DataReader.GetString(12);
							InfoVente.Cloture = iSqlDataResult.DataReader.GetBoolean(
								iSqlDataResult.DataReader.GetOrdinal("cloture"));
							InfoVente.FinDejournee = iSqlDataResult.DataReader.GetBoolean(
								iSqlDataResult.DataReader.GetOrdinal("findejournee"));
							// Nom de la double monnaie
							InfoVente.No_Double_Monnaie = iSqlDataResult.DataReader.GetString(
								iSqlDataResult.DataReader.GetOrdinal("no_double_monnaie"));
							#endregion
							};
						// Must finish before the slots are filled, since they are all loaded for
						// the sale date, country, store and currencies just read.
						EntVte.Execute(iReader, _Owner);
						object[] TabEntAdd = new object[16];
						#region Double monnaie
						// Slot 0 stays null when the store has no second currency.
						if(InfoVente.No_Double_Monnaie != null && InfoVente.No_Double_Monnaie != "")
							{
							TabEntAdd[0] = LMonnaies.CreateOnMonnaies(InfoVente.No_Double_Monnaie, InfoVente.Date_Vte, iReader);
							}
						else
							{
							TabEntAdd[0] = null;
							}
						#endregion
						#region Groupe de taxe pour généré...
						// Chargement du groupe de taxe par défaut ...
						TabEntAdd[1] = LGroupe_Taxe.CreateOnGroupe_Taxe(
							InfoVente.OptionsVente.TaxeVenteDefaut, InfoVente.No_Pays, InfoVente.Date_Vte, iReader);
						#endregion
						#region Règlement de type retour de monnaie
						// Règlement de type monnaie.
						TabEntAdd[2] = TReglement.CreateOnCR(
							ComportementReglement.Retour_Monnaie, InfoVente.Date_Vte, iReader );
						#endregion
						#region Recup Règlement pour le capital de la caisse
						// Règlement de type Solde_Caisse.
						TabEntAdd[3] = TReglement.CreateOnCR(
							ComportementReglement.Solde_Caisse, InfoVente.Date_Vte, iReader );
						#endregion
						#region Chèque auto
						// Paramètre des chèques auto.
						TabEntAdd[4] = TParamChAuto.CreateToMagasin(InfoVente.No_Magasin, iReader);
						#endregion
						#region Recup Règlement de comportement abondonnée
						// Slot 7 is read back after the load to build the promotion engine.
						TabEntAdd[7] =  TReglement.CreateOnCR(ComportementReglement.Reglement_Abandon, InfoVente.Date_Vte, iReader);
						#endregion
						#region Recup Monnaie
						TabEntAdd[8] = LMonnaies.CreateOnMonnaies(InfoVente.No_Monnaies, InfoVente.Date_Vte, iReader);
						#endregion

						#region Recuperation du réglement CarteInterne

						TabEntAdd[13] = TReglement.CreateOnCR(ComportementReglement.CarteInterne, InfoVente.Date_Vte, iReader);

						#endregion

						#region recup du réglement CarteInterne

						TabEntAdd[14] = TReglement.CreateOnCR(ComportementReglement.CarteInterne2, InfoVente.Date_Vte, iReader);

						#endregion

						#region Recup Plugin vente

						norteRo.Metier.Vente.MetierTicketService.GestionVente gestionVente = new norteRo.Metier.Vente.MetierTicketService.GestionVente();
						gestionVente.Load(new ContexteFrontEnd(iReader));

						TabEntAdd[15] = gestionVente;

						#endregion

						#region Creation Carte Nouvelle Version
                                    
						// Prepaid card handler for the sale's store; its three events are wired
						// before it goes into slot 10.
						GestionVteBis.Cartepaiement.CartePrePayeeFE temp = new GestionVteBis.Cartepaiement.CartePrePayeeFE(iReader, SGBDM.ListeConnexions, iReader.SQLConnection, InfoVente.No_Magasin);

						#region Création d'un pupop

						// On a failed card insertion the card line is removed from the debit. If
						// the selection pointed at the last line it steps back one: with three
						// lines and the third selected, removal leaves a count of 2 equal to the
						// selection, which becomes 1. Alt+A is then sent to the active window.
						temp.EvErreurDInsertion +=
							delegate(object sender, GestionVteBis.Cartepaiement.CartePrePayeeFE.EventArgsDetVte e)
								{
								_DebitEncours.SuppressionDetVte(e.DetVte);
								if (_FenetreVente.ListDetvte.Selected == _FenetreVente.ListDetvte.Items.Count)
									_FenetreVente.ListDetvte.Selected--;
								if( _FenetreVente.ListDetvte.Selected >= 0 )
                                    {
                                    _FenetreVente.ListDetvte.SelectReference = _FenetreVente.ListDetvte.ChampDeReference;
                                    }
								_FenetreVente.ListDetvte.ActiveFocus = false;
								AfficheDebit(_DebitEncours);
								SendKeys.Send("%a");
								};

						#endregion

						#region Evenement de Validation de l'ajout d'une carte

						// A card line is sold at zero price and carried by a payment instead. The
						// first time, a payment is built from a copy of ReglementRGC, bound to
						// this debit, and given the card number or "%nil%" when the card has none.
						temp.EvValidation += delegate(object sender, GestionVteBis.Cartepaiement.CartePrePayeeFE.EventArgsSaisie e)
							{
							if(e.Detvte != null && e.Detvte.DonneeCarteInterne != null)
								{
								e.Detvte.PV = 0;
								e.Detvte.PVT = 0;

								if (e.Detvte.DonneeCarteInterne.ModReg == null)
									{
									TModReg ModReg = new TModReg();
									ModReg.SetReglement((TReglement) InfoVente.ReglementRGC.Clone());
									ModReg.CP_Carte.CodeBarre.Code = e.Detvte.DonneeCarteInterne.Code;
									ModReg.No_LigVte = _DebitEncours.No_Interne;
									_DebitEncours.ModRegs.Add(ModReg);
									if (e.Detvte.DonneeCarteInterne.No_CP_Carte != "")
										ModReg.No_CP_Carte = e.Detvte.DonneeCarteInterne.No_CP_Carte;
									else
										ModReg.No_CP_Carte = "%nil%";

									e.Detvte.DonneeCarteInterne.ModReg = ModReg;
									ModReg.CreationCarte = true;
									}

								// The payment is the negated card amount: loading 20 on a card
								// gives a payment of -20.
								e.Detvte.DonneeCarteInterne.ModReg.Rg = -e.Detvte.DonneeCarteInterne.Montant;
								// Rechargement de la carte client
								if (e.Detvte.DonneeCarteInterne.No_Membre != "")
									{
									// A card tied to a member switches the client when no client
									// card is read, and returns before refreshing the debit.
									if (InfoVente.Carte == null || !InfoVente.Carte.ReadOk())
										{
										ChangeClient(e.Detvte.DonneeCarteInterne.No_Membre);
										return;
										}
									}
								AfficheDebit(_DebitEncours);
								}



							};

						#endregion

						#region Evenement de Password

						// Once the card password is accepted, the card is added as a payment on
						// the current sale.
						temp.EvValidationPassWord += delegate(object sender, GestionVteBis.Cartepaiement.CartePrePayeeFE.EventArgsCarte e)
							{
							_AddReglementCarteInterne(e.CarteInterne);
							};

						#endregion

						TabEntAdd[10] = temp;

						#endregion

						#region Règlement carte interne

						TabEntAdd[11] = TReglement.CreateOnCR( ComportementReglement.CarteInterneReg,
							InfoVente.Date_Vte, iReader);

						#endregion

						TabEntAdd[12] = TReglement.CreateOnCR(ComportementReglement.CarteInterneRegAnnulation, InfoVente.Date_Vte, iReader);
						// Donne le pointeur du cast vers cet object.
						iReader.ContextReturnData = TabEntAdd;
						// Picks the payment type whose flag, masked by the type mask, equals the
						// end-of-transaction value; with no match the load fails, and with several
						// only the first row is used.
						SQLDirectReader DirectReader = new SQLDirectReader(iReader.SQLConnection,
							string.Format("SELECT type_reg FROM reglement WHERE (flag & {0}) = '{1}'",
							(int) ComportementReglement.MasqueType,
							(int) ComportementReglement.FinTransaction));
						DirectReader.DatasTraitment += delegate (SQLDirectReader _iReader, SQLReaderResult SqlDataResult)
						{
							if (!SqlDataResult.DataReader.Read())
							{
							throw new UEG_Exception(16777255);
							}
							_iReader.CancelCheck();
							FinTransaction = SqlDataResult.DataReader.GetString(0).ToUpper();
						};
						DirectReader.Execute(iReader, _Owner);
						Tactile(iReader);

#region Recup ligvte

						// Slots 5 and 6 are only filled in modification mode; the ticket is
						// rebuilt with the header, update options and decimal settings of the
						// current user.
						if(EnModif)
							{
						    // On va rechercher le ticket s'il a été annulé il ne sera pas
                            // charger du coup on peut plus modifier la vente incomplete.
							TLigVte _TmpLigVte = TLigVte.CreateOnLigVte(_No_LigVte, InfoVente.No_Pays,
								new TLigVte.TInfoEntete(InfoVente.Date_Vte, InfoVente.No_Magasin, InfoVente.Caisse,
								InfoVente.Code_Magasin, SGBDM.Replicateur.CurrentUser.No_Profil), new TLigVte.TOptionMaj(
								ParamVente.OptionVente.MajAuto, ParamVente.OptionVente.Negatif,
								Parametre.CurrentUser.Params.Comportement.RbRemise,
								Parametre.CurrentUser.Params.Comportement.DateDActivation,
								Parametre.CurrentUser.Params.Comportement.TailleDecimal),
								SgbmClone);
							Lieur(_TmpLigVte);
							TabEntAdd[5]  = _TmpLigVte;
							TabEntAdd[6] = LVendeur.CreateOnVendeur(_TmpLigVte.No_Vendeur, iReader);
							}
#endregion

						// The card type list is static and shared by every instance, so it is
						// cleared and refilled under a lock on the list itself. Only types with
						// quarantine set to 0 are kept, and the identifiers are all read before
						// each type object is built.
						lock(LTypeCartes)
							{
							LTypeCartes.Clear();
							List<long> No_TypeCarteList = new List<long>();

							SQLDirectReader ReaderCarte = new SQLDirectReader(
								iReader.SQLConnection, "SELECT no_typecarte FROM typecarte WHERE quarantaine = 0");
                            ReaderCarte.DatasTraitment += delegate(SQLDirectReader Reader2, SQLReaderResult SqlDataResult2)
								{
								while (SqlDataResult2.DataReader.Read())
									{
									No_TypeCarteList.Add(SqlDataResult2.DataReader.GetInt64(0));
									}
								};
							ReaderCarte.Execute(iReader);
							if (No_TypeCarteList.Count > 0)
								{
								foreach (long No_TypeCarte in No_TypeCarteList)
									{
									LTypeCartes.Add(
										TTypeCarte.CreateTypeCarte(No_TypeCarte.ToString(), iReader));
									}
								}
							}
						}
					};
				Reader.Execute(Source);
				// Copies the packed array onto the outer job so that OVentesFormLoad receives it.
				Source.ContextReturnData = Reader.ContextReturnData;



				// Promotions are built after the reader has run, from the sale date, store and the
				// abandon payment in slot 7, and stored in slot 9.
				PromFE tmpPromo = new PromFE(InfoVente.Date_Vte, InfoVente.No_Magasin,(TReglement)((object[])Source.ContextReturnDatas)[7]);
				tmpPromo.Load(Source);
				((object[])Source.ContextReturnDatas)[9] = tmpPromo;
				};
			Tr.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(OVentesFormLoad);
			Tr.BeginExecute(_Owner);
			}

		/// <summary>
		/// Only when a detail edit is pending with promotions enabled, and focus has really left
		/// the list and its children: the edit is dropped and the list is rebuilt synchronously
		/// before the flag is cleared.
		/// </summary>
		private void ListDetvte_LostFocus(object sender, System.EventArgs e)
			{
			if( _ModifDetail && ParamVente.OptionVente.Promotion )
				{
				if( ! _FenetreVente.ListDetvte.ContainsFocus )
					{
					_FenetreVente.ListDetvte.AnnuleSaisie();
					lock( _FenetreVente.ListDetvte )
						{
						_FenetreVente.ListDetvte.GeneListeNonThread();
						_ModifDetail = false;
						}
					}
				}
			}

		/// <summary>
		/// Decides if a cell may be edited; without a valid selection nothing is editable.
		/// </summary>
		private void ListDetvte_EvColonneEdit(object sender, Listes.EventArgsEdit e)
			{
			BrowseClassWrites Lc = _FenetreVente.ListDetvte;
			if (Lc.SelectValide())
				{
				TDetVte Cw = Lc.GetChampDeReference(e.Ligne) as TDetVte;
				BColumnHeader Bch = Lc.Columns[e.Colonne];

				// Si la colonne compensation
				if (Bch == _FenetreVente.Statut)
					{
					// The status column is editable only for a non-promotion line whose total is
					// below quantity times unit price: 2 at 10 with a total of 15 qualifies, with
					// a total of 20 it does not.
					if (Math.Abs(Cw.QT_Vte*Cw.PV) > Math.Abs(Cw.PVT) && Cw.Promo == false)
						{
						e.Valide = true;
						}
					else
						{
						e.Valide = false;
						}
					}

					// Si la colonne défectueux.
				else if (Bch == _FenetreVente.Defectueux)
					{
					e.Valide = true;
					}

					// Sinon on ne test pas
				else
					{
					e.Valide = true;
					}

				}
			else
				{
				e.Valide = false;
				}
			}

		#region Mutex taillette
		private void _Vente_ApresParentReactive(params object[] parametre)
			{
			// Valider,générer l'écriture dans le fiching pour le réplicateur,Lancement du réplicateur
			Traitment Tr = new Traitment();
			// The login record is stamped with today's local date and a UTC time. Any answer code
			// other than 0xFA throws, so _Run, and with it the sale load, only starts after the
			// replicator accepts the login.
			Tr.TraitmentProc +=
				delegate(Traitment Source, ProgressStats Stats)
				{
				MessageLog.MsgLogin MsgLogin = Source.ContextData as MessageLog.MsgLogin;
				#region Envoi de l'ouverture de connexion

				InstInsToLog Ii = new InstInsToLog(DateTime.Today, SGBDM.Replicateur.CurrentToken.NoMagasin, SGBDM.Replicateur.CurrentToken.CodeCaisse,
				TypeLogApplicatif.GestionJournee,
					new Field("Datetime", StringSQL.FormatSQLDateTime(DateTime.UtcNow)),
					new Field("type", ((int) TypeOperation.Login).ToString()),
					new Field("TypeMessage", ((int) TypeMessageLogType.MsgHtml).ToString()),
					new Field("Message", new MessageLog.MsgSerialliseur(MsgLogin).ToXml())
					);
				RepMessage Ret = SGBDM.SendToReplicateur(Source, Ii, SGBDM.Replicateur.CurrentToken.NoMagasin);
				if ((int)Ret.AnswerCode != 0xFA)		
					{
					throw new RepException(Ret);
					}

				#endregion
					_Run();
				};
			Tr.ContextData = _MsgJournee;
			Tr.BeginExecute(_Owner);
			}
		#endregion

		#region événement Activation pour la carte
		private void ActivationCarte_CheckedChanged(object sender, System.EventArgs e)
			{
			// The checkbox is inverted: checked means the card is inactive. Nothing happens unless
			// the state really changes; activation reapplies the client card, deactivation removes
			// its bonuses, then the panels refresh and focus returns to search.
			if (_DebitEncours != null && _DebitEncours.CarteActive != ! _FenetreVente.ActivationCarte.Checked)
				{
				_DebitEncours.CarteActive = ! _FenetreVente.ActivationCarte.Checked;
				if (_DebitEncours.CarteActive)
					{
					_NouvelleCarte(InfoVente.Carte);
					}
				else
					{
					_DebitEncours.AnnuleBonnusCarte();
					}
				InformationHtml();
				_FenetreVente.ControlRecherche.Focus();
				}
			}
			#endregion

		#region Phase Initialisation
		void InitialisationComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
			// Only a load without error goes on to Tactile(0).
			if (Error == null)
				{
				Tactile(0);
				}
			}

		void AjoutSousFamilleComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
			if (Error == null)
				{
				// Quantité 1 pour les réinitialisation
				TDetVte Dv2 = new TDetVte();
				// The completed job returns the sub-family; the new line takes its tax group's
				// taxes, the current seller and a quantity of 1.
				VSous_Famille Vs = Source.ContextReturnData as VSous_Famille;
				Dv2.SetVendeur(InfoVente.Vendeur) ;
				Dv2.SetSousFamille(Vs) ;
				Dv2.SetTaxes(Vs.Groupe_Taxe.Taxes) ;
				Dv2.QT_Vte = 1;
				Dv2.TypeVente = TTypeVente.Vente_N_Type;
				Dv2.No_LigVte = _DebitEncours.No_Interne;
				Dv2.GroupeEdit = _DebitEncours.GroupeEdit;
				_DebitEncours.DetVtes.Add(Dv2);
				// Promotions and card benefits are recalculated after the line is added and before
				// the debit is shown, so the display includes them.
				_Promo.ValidePromo();
				_CalCulCarte();
				_FenetreVente.ControlRecherche.Focus();
				_FenetreVente.ListDetvte.ActiveFocus = true;
				// Selects the new line on the quantity column so the cashier can change the
				// quantity at once.
				_FenetreVente.ListDetvte.SelectReference = Dv2 ;
				_FenetreVente.ListDetvte.ColSelect = _FenetreVente.Qte.PosIndex;
				AfficheDebit(_DebitEncours);
				}
			}
		#endregion

		#region Phase validation d'un chèque
		/// <summary>
		/// Acquisition des paramètres pour l'activation du chèque
		/// </summary>
		/// <param name="Source"></param>
		void ValidationChequeComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
			if (Error == null)
				{
				// Slot 0 of the result is the voucher, slot 1 its payment type; the payment is for
				// the voucher's full amount and is refused if the voucher is already entered on
				// this debit or fails validation, focus then going back to search.
				object[] p = Source.ContextReturnDatas;
				TBon Bo = (TBon)p[0];
				TReglement Reg = (TReglement)p[1];
				TModReg Mr = new TModReg();
				Mr.SetReglement(Reg);
				Mr.SetBonRetour(Bo);
				Mr.No_LigVte = _DebitEncours.No_Interne;
				Mr.Rg = Bo.Montant;
				// Contrôle si le ticket n'a pas déjà été saisi sur une de ces ligne de vente du débit
				// en cours !
				if (! _BonDejaSaisie(Bo))
					{
					// Contrôle de la validité du chèque
					if (_ControleValiditer(Bo, Mr))
						{
						// Réglement du client en un voucher.
						_TraitementBon(Mr);
						}
					else
						{
						_FenetreVente.ControlRecherche.Focus();
						}
					}
				else
					{
					_FenetreVente.ControlRecherche.Focus();
					}
				}
			}
		#endregion

		#region Phase fermeture d'une saisie
		void FermetureSaisieComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
			if (Error == null)
				{
				// Runs only after the background step ends without error.
				_FenetreVente.GetForm().Close();
				}
			}
		#endregion
		}
	#endregion

	}

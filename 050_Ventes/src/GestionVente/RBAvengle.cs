/*
 * Lets a user enter, payment type by payment type, the amount handed in for one sale, stored in
 * the remiseaveugle table under the title "Remise en banque". ModificationTClassWrites loads the
 * saved remittance and cash records for the sale and fills the grid. CheckData compares each typed
 * amount with totals from modreg and, after a configured number of failed attempts, lets the entry
 * through anyway. Implementation turns the grid rows into remittance records, updates cash records
 * according to each payment flag, and queues a message for each changed amount. AddInstructions
 * writes the cash records and logs those messages, and WritingData prints them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using Browse;
using Listes;
using RepCommon;
using AvForm;
using MelnoBex;
using GestionBase.ClassWrite;
using AvTextBox;
using LoadResources;
using TemplateObjet.API;
using RepGestionSQL;
using RepGestionBase.Utilitaire.MessageLog;
using GestionBase;
using static ImpressionDirect.ParamIDirect;
using static LienSGBDM.SGBDM;
using RepGestionBase.Replication;
using logger;
using DesignProgress;
using TemplateObjet.ParamsControl;
using TemplateRecord;

namespace Ventes.GestionVente
{
	/// <summary>
	/// Grid rows come from reglement; custom data 0 to 3 of each row hold r.flag, the summed modreg
	/// rg, r.no_monnaies and the summed modreg valeurdevise, in that order, as set in
	/// SqlAddColSelect.
	/// </summary>
	public class RBAvengle: RecordTClassWrites 
	{
		#region Attributs
		private Browse.Browse browse1;
		private BrowseColumnHeader bReglement;
		private BrowseColumnHeader bMontant;
		/// <summary>
		/// Counts failed CheckData attempts; it is incremented on each failure and never reset
		/// here, so it carries across checks for the life of the control.
		/// </summary>
		private int _Cpt = 0;

		/// <summary>
		/// Sale context supplied by SetBrowseContext; the query setup, the label formatter and
		/// Implementation all read it, so it must be set before any of them runs.
		/// </summary>
		private InfoVente _InfoVente;

		/// <summary>
		/// Filled by Implementation and read by AddInstructions (log rows) and WritingData
		/// (printouts); cleared at the start of each Implementation.
		/// </summary>
		private List<MsgLogin> _ListMsgLogin = new List<MsgLogin>();

		/// <summary>
		/// Template passed through Clone for every queued message.
		/// </summary>
		private MsgLogin _MsgLogin;
		private LRemiseAveugles _RemiseAveugles;
		private LGestionCaisses _GestionCaisses;
		/// <summary>
		/// Result of Clone on _GestionCaisses in Implementation; the cash updates go to it and
		/// AddInstructions writes it, so it is null until Implementation has run.
		/// </summary>
		private LGestionCaisses _TmpGestionCaisses;

		/// <summary>
		/// The flag is ANDed with this mask and compared with the ENCAISSEMENT values, while
		/// REGLEMENT_DEVISE and REGLEMENT_ENVELOPPE are tested as single bits. Example: flag
		/// 0x200020 masks to 0x200000, so it takes the sale-currency cash branch even though bit
		/// 0x20 is set.
		/// </summary>
		private const int MASQUE_ENCAISSEMENT = 0x7F80000;
		private const int ENCAISSEMENT_ESPECE = 0x200000;
		private const int ENCAISSEMENT_ESPECE_DEVISE = 0x300000;
		private const int ENCAISSEMENT_ENVELOPPE = 0x280000;
		private const int REGLEMENT_DEVISE = 0x100;
		private const int REGLEMENT_ENVELOPPE = 0x20;
		#endregion

		private System.ComponentModel.IContainer components = null;

		#region Constructeur
		public RBAvengle()
		{
			InitializeComponent();

			AvRControlMonetaire RControlAveugle = new AvRControlMonetaire();
			// Minimum set to decimal.MinValue so negative amounts can be typed in the editable
			// amount column.
			RControlAveugle.AvNumerique.Minimum = decimal.MinValue;

			this.browse1.ControlSaisies.Add(RControlAveugle);
			// The payment label is rendered through _Transforme.
			this.bReglement.procStyle = _Transforme;

			// "mon" is the alias given to the monnaies table in the query built by
			// ModificationTClassWrites.
			AutoFormat.ForceFormat(bMontant, FormatHeaderType.MONETAIRE, "mon");
		}

		/// <summary>
		/// Uses the row's first value as a format string and puts the foreign currency name into
		/// its {0}. When SDMonnaie is absent or not loaded, it uses the translated "Inconnue"
		/// instead. _InfoVente must already be set.
		/// </summary>
		string _Transforme(IParamsValues UserParam, IDonneeTransform IDonneeTransform, object[] Reader)
		{

			if (_InfoVente.SDMonnaie != null && _InfoVente.SDMonnaie.ReadOk())
			{
				return string.Format((string)Reader[0], (_InfoVente.SDMonnaie.Nom ).Style()).Style();
			}

			return string.Format((string)Reader[0], "Inconnue".Translate()).Style();

		}

		/// <summary>
		/// Doubles single quotes so the value can sit inside a quoted SQL literal; null stays null,
		/// which string.Format renders as an empty string.
		/// </summary>
		private static string EscapeSql(object Value)
		{
			return Value == null ? null : Value.ToString().Replace("'", "''");
		}

		/// <summary>
		/// Creation path: starts with empty remittance and cash lists and returns the remittance
		/// list as the records to write. Unlike ModificationTClassWrites, it sets no grid query.
		/// </summary>
		protected override TClassWrites CreationTClassWrites()
		{
			_RemiseAveugles = new LRemiseAveugles();
			_GestionCaisses = new LGestionCaisses();
			return _RemiseAveugles;
		}
		#endregion
		#region Chargement Modification ou Creation
		protected override TClassWrites ModificationTClassWrites(SQLDirectReader LoadingTraitment)
		{
			// Both lists are loaded for the sale whose key is _Reference, through the same loading
			// traitment.
			_GestionCaisses = LGestionCaisses.CreateGestionCaissesOnEntVte(_Reference as string, LoadingTraitment);
			_RemiseAveugles = LRemiseAveugles.CreateRemiseAveugleOnEntVte(_Reference as string, LoadingTraitment);

			// Joins each payment type with this sale's saved amount (ra) and with the sums of
			// modreg rg and valeurdevise over the sale's lines, grouped by payment type (mod). It
			// also joins the sale's shop currency (mon). The escaped sale key fills every {0}.
			browse1.SqlAddTable = string.Format("reglement AS r " +
                                            "LEFT JOIN remiseaveugle AS ra ON(ra.no_reglement = r.no_reglement AND ra.no_entvte = '{0}') " +
                                            "LEFT JOIN (SELECT SUM(COALESCE(mr.rg, 0)) AS mr_rg, SUM(COALESCE(mr.valeurdevise, 0)) AS mr_valeurdevise, mr.no_reglement " +
                                            "FROM modreg AS mr LEFT JOIN ligvte AS l ON(mr.no_ligvte = l.no_ligvte) WHERE l.no_entvte = '{0}' GROUP BY mr.no_reglement) AS mod ON(mod.no_reglement = r.no_reglement) " + 
                                            "LEFT JOIN entvte AS e ON(e.no_entvte = '{0}') " +
                                            "LEFT JOIN magasin AS mag ON(mag.no_magasin = e.no_magasin) " +
                                            "LEFT JOIN monnaies AS mon ON(mag.no_monnaies = mon.no_monnaies)", EscapeSql(_Reference as string));

			// Lists only blind-remittance payment types and excludes those in the sale currency.
			// When SDMonnaie is loaded, those in that currency are excluded too. Types with a null
			// currency are always kept.
			if (_InfoVente.SDMonnaie != null && _InfoVente.SDMonnaie.ReadOk())
			{
				browse1.SqlAddWhere = string.Format("r.remiseaveugle = true AND ((r.no_monnaies <> '{0}' AND r.no_monnaies <> '{1}') OR r.no_monnaies IS null)", EscapeSql(_InfoVente.No_Monnaies), EscapeSql(_InfoVente.SDMonnaie.No_Interne));
			}
			else
				browse1.SqlAddWhere = string.Format("r.remiseaveugle = true AND (r.no_monnaies <> '{0}' OR r.no_monnaies IS null)", EscapeSql(_InfoVente.No_Monnaies));

            // GeneListe runs the query just set, so SqlAddTable and SqlAddWhere must be assigned
            // before it.
            this.browse1.ActiveFocus = true;
            browse1.GeneListe();
            
			return _RemiseAveugles;
		}
        #endregion
        #region Divers
        protected override void OnOpeningCreation()
        {
            base.OnOpeningCreation();
        }

        protected override void OnOpeningUpdate()
        {
            base.OnOpeningUpdate();
        }

        protected override string GetSQLTableName()
        {
            return "remiseaveugle";
        }

        protected override string GetTitleOnCreate()
        {
            return "Remise en banque".Translate();
        }

        protected override string GetTitleOnUpdate()
        {
            return "Remise en banque".Translate();
        }
        #endregion
        protected override void DataLoaded(object LoadedData)
        {
            base.DataLoaded(LoadedData);
        }

        /// <summary>
        /// Returns false only while the failure count stays below OptionVente.ErreurAveugle; past
        /// that, a failing check is accepted.
        /// </summary>
        protected override bool CheckData()
        {
            bool Condition = true;

            for (int i = 0; i < browse1.Items.Count; i++)
            {
                // Value of the editable amount column; custom data 1 is the rg sum and custom data
                // 3 the valeurdevise sum.
                decimal MontantModeRegUtilise = Convert.ToDecimal(((object[])browse1.Items[i].data[1].Donnees)[0]);
                decimal MontantAveugleTape = Convert.ToDecimal(browse1.GetCustomData(i, 3));

                // A row fails when the valeurdevise sum is zero and the amount differs from the rg
                // sum, or when that sum is nonzero and the amount differs from it. Example: rg
                // 120, valeurdevise 0, typed 100 fails; valeurdevise 50, typed 50 passes whatever
                // the rg sum.
                if ((MontantModeRegUtilise != Convert.ToDecimal(browse1.GetCustomData(i, 1)) && MontantAveugleTape == 0) || (MontantModeRegUtilise != MontantAveugleTape && MontantAveugleTape != 0))
                {
                    Condition = false;
                    break;
                }
            }
            // A failing check counts once, however many rows are wrong.
            if (!Condition)
                _Cpt++;

            // With ErreurAveugle 3, the first failure shows the error with 2 tries left and the
            // second with 1 left. The third brings _Cpt to 3 and is accepted. With ErreurAveugle 0
            // or less, every check passes because _Cpt starts at 0.
            if (_Cpt < quaveZa.ParamVente.OptionVente.ErreurAveugle)
            {
                if (!Condition)
                    new VCtrlHotSpot(browse1, new UEG_Error(150994967, quaveZa.ParamVente.OptionVente.ErreurAveugle - _Cpt));

            }
            else
                Condition = true;

            return Condition;
        }

        protected override void Implementation(TClassWrites TModules)
        {
            LRemiseAveugles L = (LRemiseAveugles)TModules;
            
            // Cash changes go to this clone, rebuilt from _GestionCaisses on every call;
            // AddInstructions writes the clone.
            _TmpGestionCaisses = (LGestionCaisses)_GestionCaisses.Clone();
            _ListMsgLogin.Clear();
            
            // Records how many failed checks preceded this save.
            if (_Cpt != 0)
            {
                MsgLogin _MsgEnter = (MsgLogin)_MsgLogin.Clone();
                _MsgEnter.Msg = new MsgLogin.MsgErreurEnAveugle(_Cpt);
                _ListMsgLogin.Add(_MsgEnter);
            }

            for (int i = 0; i < browse1.Items.Count; i++)
            {
                // Looks for the saved record with the row's payment key. When none matches, the
                // new record, which is not ReadOk, gets its keys and joins the list.
                LRemiseAveugle SLRemiseAveugle = new LRemiseAveugle();
                foreach (LRemiseAveugle s in L)
                {
                    if (s.No_Reglement == (string)browse1.GetChampDeReference(i))
                    {
                        SLRemiseAveugle = s;
                        break;
                    }
                }

                if (!SLRemiseAveugle.ReadOk())
                {
                    SLRemiseAveugle.No_Reglement = (string)browse1.GetChampDeReference(i);
                    SLRemiseAveugle.No_EntVte = (string)_Reference;

                    L.Add(SLRemiseAveugle);
                }

                decimal Montant = Convert.ToDecimal(((object[])browse1.Items[i].data[1].Donnees)[0]);
                // A notification is queued only when the typed amount differs from the saved one;
                // it carries register, date and shop from the sale.
                if (SLRemiseAveugle.Montant != Montant)
                {
                    MsgLogin _MsgEnter = (MsgLogin)_MsgLogin.Clone();
                    _MsgEnter.Msg = new MsgLogin.MsgEnAveugle(Montant, SLRemiseAveugle.Montant, browse1.Items[i].data[0].Text, _InfoVente.NomMonnaies);

                    _MsgEnter.Nofication = true;
                    _MsgEnter.Caisse = _InfoVente.Caisse;
                    _MsgEnter.Date = _InfoVente.Date_Vte;
                    _MsgEnter.CodeMagasin = _InfoVente.Code_Magasin;

                    _ListMsgLogin.Add(_MsgEnter);
                }

                SLRemiseAveugle.Montant = Montant;
                // Custom data 0 is r.flag; the branches below are tested in order, and at most one
                // of them updates a cash record.
                ComportementReglement RCreglement = (ComportementReglement)Convert.ToInt32(browse1.GetCustomData(i, 0));
                
				// Sale-currency cash: the cash record keyed by _InfoVente.No_Monnaies, created if
				// missing, receives the amount.
				if (((int)RCreglement & MASQUE_ENCAISSEMENT) == ENCAISSEMENT_ESPECE)
                {

					LGestionCaisse L_GC = new LGestionCaisse();
					foreach (LGestionCaisse GC in _TmpGestionCaisses)
					{
						if (GC.No_Monnaies == (string)_InfoVente.No_Monnaies)
						{
							L_GC = GC;
							break;
						}
					}
					if (!L_GC.ReadOk())
					{
						L_GC.No_Monnaies = _InfoVente.No_Monnaies;
						L_GC.No_EntVte = (string)_Reference;
						_TmpGestionCaisses.Add(L_GC);
					}

					// A message is queued only when the stored cash amount changes.
					if (L_GC.RemiseEspece != Montant)
					{
						MsgLogin _MsgEnter = (MsgLogin)_MsgLogin.Clone();
						_MsgEnter.Msg = new MsgLogin.MsgRemiseBanque(Montant, L_GC.RemiseEspece, _InfoVente.NomMonnaies);
					
						_MsgEnter.Nofication = true;
						_MsgEnter.Caisse = _InfoVente.Caisse;
						_MsgEnter.Date = _InfoVente.Date_Vte;
						_MsgEnter.CodeMagasin = _InfoVente.Code_Magasin;
					
						_ListMsgLogin.Add(_MsgEnter);
					}

                    // Assigned even when unchanged, so a record created just above always gets the
                    // amount.
                    L_GC.RemiseEspece = Montant;
                }
                else if (((int)RCreglement & REGLEMENT_DEVISE) == REGLEMENT_DEVISE && ((int)RCreglement & MASQUE_ENCAISSEMENT) != ENCAISSEMENT_ESPECE_DEVISE && ((int)RCreglement & MASQUE_ENCAISSEMENT) != ENCAISSEMENT_ENVELOPPE)
				{
					// Currency settlements outside the masked 0x300000 and 0x280000 groups are
					// applied only when SDMonnaie is loaded, to the cash record keyed by its
					// No_Interne. Otherwise the row changes no cash record.
					if (_InfoVente.SDMonnaie != null && _InfoVente.SDMonnaie.ReadOk())
					{
						LGestionCaisse L_GC = new LGestionCaisse();
						foreach (LGestionCaisse GC in _TmpGestionCaisses)
						{
							if (GC.No_Monnaies == (string)_InfoVente.SDMonnaie.No_Interne)
							{
								L_GC = GC;
								break;
							}
						}
						if (!L_GC.ReadOk())
						{
							L_GC.No_Monnaies = _InfoVente.SDMonnaie.No_Interne;
							L_GC.No_EntVte = (string)_Reference;
							_TmpGestionCaisses.Add(L_GC);
						}

						if (L_GC.RemiseEspece != Montant)
						{
							MsgLogin _MsgEnter = (MsgLogin)_MsgLogin.Clone();
							_MsgEnter.Msg = new MsgLogin.MsgRemiseBanque(Montant, L_GC.RemiseEspece, _InfoVente.SDMonnaie.Nom);
				
							_MsgEnter.Nofication = true;
							_MsgEnter.Caisse = _InfoVente.Caisse;
							_MsgEnter.Date = _InfoVente.Date_Vte;
							_MsgEnter.CodeMagasin = _InfoVente.Code_Magasin;
				
							_ListMsgLogin.Add(_MsgEnter);
						}

						L_GC.RemiseEspece = Montant;
					}
				}
				else if ((Convert.ToInt32(browse1.GetCustomData(i, 0)) & REGLEMENT_ENVELOPPE) != 0)
                {
					// Envelope bit: the cash record is keyed by the row's own r.no_monnaies
					// (custom data 2), and the message uses the row label as the currency name.
					LGestionCaisse L_GC = new LGestionCaisse();
					foreach (LGestionCaisse GC in _TmpGestionCaisses)
					{
						if (GC.No_Monnaies == browse1.GetCustomData(i, 2).ToString())
						{
							L_GC = GC;
							break;
						}
					}
					if (!L_GC.ReadOk())
					{
                        L_GC.No_Monnaies = browse1.GetCustomData(i, 2).ToString();
						L_GC.No_EntVte = (string)_Reference;
						_TmpGestionCaisses.Add(L_GC);
					}

					if (L_GC.RemiseEspece != Montant)
					{
						MsgLogin _MsgEnter = (MsgLogin)_MsgLogin.Clone();
						_MsgEnter.Msg = new MsgLogin.MsgRemiseBanque(Montant, L_GC.RemiseEspece, browse1.Items[i].data[0].Text);

						_MsgEnter.Nofication = true;
						_MsgEnter.Caisse = _InfoVente.Caisse;
						_MsgEnter.Date = _InfoVente.Date_Vte;
						_MsgEnter.CodeMagasin = _InfoVente.Code_Magasin;

						_ListMsgLogin.Add(_MsgEnter);
					}

					L_GC.RemiseEspece = Montant;
				}
            }
        }

		/// <summary>
		/// Data must be an object array with the InfoVente at index 0 and the MsgLogin template at
		/// index 1.
		/// </summary>
		public override void SetBrowseContext(object Data)
		{
			_InfoVente = (InfoVente)((object[])Data)[0];
			_MsgLogin = (MsgLogin)((object[])Data)[1];
		}
        #region Redéfinition des méthodes de l'objet intéressées par le RecordTClassWrites
        /// <summary>
        /// Needs Implementation to have run first, since _TmpGestionCaisses is only assigned there.
        /// </summary>
        protected override void AddInstructions(Instructions instructions)
        {
            instructions.Add(_TmpGestionCaisses.InstructionWrite());

            lock (_ListMsgLogin)
            {
                foreach (MsgLogin _m in _ListMsgLogin)
                {
                    // Each queued message becomes a log insert. It is stamped with the replication
                    // token's shop and register and a UTC timestamp, and holds the message
                    // serialized to XML.
                    InstInsToLog _Log = new InstInsToLog(DateTime.Today, Replicateur.CurrentToken.NoMagasin, Replicateur.CurrentToken.CodeCaisse, RepGestionBase.Utilitaire.TypeLogApplicatif.AcquisitionLog, new Field[] { 
					new Field("Datetime", StringSQL.FormatSQLDateTime(DateTime.UtcNow)),
					new Field("type", 0.ToString()),
					new Field("TypeMessage", 2.ToString()),
					new Field("Message", new MsgSerialliseur(_m).ToXml())});

                    instructions.Add(_Log);
                }
            }


        }
        /// <summary>
        /// Prints after the base write. MsgRemiseBanque and MsgEnAveugle messages each produce a
        /// printout with the register, shop and date they carry. Other message types, such as the
        /// failed-attempt one, print nothing.
        /// </summary>
        protected override void WritingData(DesignProgress.Traitment WritingTraitment, object Data)
        {
            base.WritingData(WritingTraitment, Data);

            lock (_ListMsgLogin)
            {
                foreach (MsgLogin _Msg in _ListMsgLogin)
                {
                    Port.OptionVente _TypeOption = new Port.OptionVente();
                    _TypeOption.Caisse = _Msg.Caisse;
                    _TypeOption.Code_Magasin = _Msg.CodeMagasin.ToString();
                    _TypeOption.Date_Vte = _Msg.Date;

                    if (_Msg.Msg is MsgLogin.MsgRemiseBanque)
                    {
                        MsgLogin.MsgRemiseBanque MsgRemiseBanque = (MsgLogin.MsgRemiseBanque)_Msg.Msg;
                        OptionIDirect.PortBand.PrintRemiseBanque(new LienSGBDM.ContexteFrontEnd((TemplateObjet.ProgressTraitment)WritingTraitment), MsgRemiseBanque.NewRemiseBanque, MsgRemiseBanque.OldRemiseBanque, MsgRemiseBanque.Monnaies, _TypeOption);
                    }
                    else if (_Msg.Msg is MsgLogin.MsgEnAveugle)
                    {
                        MsgLogin.MsgEnAveugle MsgEnAveugle = (MsgLogin.MsgEnAveugle)_Msg.Msg;
                        OptionIDirect.PortBand.PrintAveugle(new LienSGBDM.ContexteFrontEnd((TemplateObjet.ProgressTraitment)WritingTraitment), MsgEnAveugle.NewRemiseBanque, MsgEnAveugle.OldRemiseBanque, MsgEnAveugle.Reglement, MsgEnAveugle.Monnaies, _TypeOption);
                    }
                }
            }
        }
        #endregion
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composants

        /// <summary> 
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
			this.browse1 = new Browse.Browse();
			this.bReglement = new Browse.BrowseColumnHeader();
			this.bMontant = new Browse.BrowseColumnHeader();
			this.SuspendLayout();
			// 
			// browse1
			// 
			this.browse1.ActiveGroupeBy = true;
			this.browse1.ActiveLecture = false;
			this.browse1.AllowDrop = true;
			this.browse1.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.browse1.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.browse1.BCreer = null;
			this.browse1.BLien = null;
			this.browse1.BModifier = null;
			this.browse1.BSelect = null;
			this.browse1.BSupprimer = null;
			this.browse1.ColorDisable = System.Drawing.SystemColors.GrayText;
			this.browse1.ColorFondTotal = System.Drawing.SystemColors.Window;
			this.browse1.ColorGrille = System.Drawing.Color.LightGray;
			this.browse1.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
			this.browse1.ColorSelectContour = System.Drawing.SystemColors.Highlight;
			this.browse1.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
			this.browse1.ColorTotal = System.Drawing.SystemColors.WindowText;
			this.browse1.Columns.AddRange(new Listes.BColumnHeader[] {
            this.bReglement,
            this.bMontant});
			this.browse1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.browse1.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.browse1.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.browse1.LinkedTabForms = null;
			this.browse1.Location = new System.Drawing.Point(0, 0);
			this.browse1.MonoLecture = true;
			this.browse1.Name = "browse1";
			this.browse1.SaisieBox = true;
			this.browse1.SelectNiveauTree = 0;
			this.browse1.Size = new System.Drawing.Size(251, 191);
			this.browse1.SqlAddColSelect = "r.flag , COALESCE(mod.mr_rg, 0), r.no_monnaies, COALESCE(mod.mr_valeurdevise, 0)";
			this.browse1.SqlChampDeReference = "r.no_reglement";
			this.browse1.SQLLien = "";
			this.browse1.SupportLocalization = false;
			this.browse1.TabIndex = 0;
			this.browse1.TailleHeader = 20;
			this.browse1.Tailleligne = 18;
			this.browse1.TailleSupHeader = 20;
			this.browse1.Text = "browse1";
			this.browse1.TreeColumn = null;
			this.browse1.TypeFormSaisie = "";
			// 
			// bReglement
			// 
			this.bReglement.ChampSQL = "r.Libelle";
			this.bReglement.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bReglement.ColForeColor = System.Drawing.Color.Black;
			this.bReglement.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bReglement.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bReglement.FormatChamp = RepCommon.ColumnCasing.EN_MAJUSCULE;
			this.bReglement.IconPackImg = null;
			this.bReglement.ListView = this.browse1;
			this.bReglement.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bReglement.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bReglement.Text = "Règlements";
			this.bReglement.Width = 150;
			// 
			// bMontant
			// 
			this.bMontant.ChampSQL = "COALESCE(ra.montant,0)";
			this.bMontant.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bMontant.ColForeColor = System.Drawing.Color.Black;
			this.bMontant.ColonneEdit = true;
			this.bMontant.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bMontant.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bMontant.FormatChamp = RepCommon.ColumnCasing.MONETAIRE;
			this.bMontant.IconPackImg = null;
			this.bMontant.ListView = this.browse1;
			this.bMontant.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bMontant.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bMontant.Text = "Montants";
			this.bMontant.TypeSaisie = Listes.ColumnInputType.NUMERIQUE;
			this.bMontant.Width = 60;
			// 
			// RBAvengle
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.browse1);
			this.Name = "RBAvengle";
			this.Size = new System.Drawing.Size(251, 191);
			this.ResumeLayout(false);

        }
        #endregion

      
    }
}

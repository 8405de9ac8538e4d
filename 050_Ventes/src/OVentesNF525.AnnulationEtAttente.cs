/*
 * Handles the sales screen's cancel, delete, hold and recall actions, prepaid-card checks, cashier
 * special commands, the outcome of a code search, and parts of day closing. Actions that need
 * rights go through VBVerrouNext.Autorisation, which takes a callback to run when the rights are
 * granted and another callback. Database work goes through SGBDM.Action, which takes one delegate
 * that uses a database context and a second delegate that then updates the screen. Dialogs are
 * shown with ShowOwned, and their results are read in ApresParentReactive handlers, so the work
 * continues in callbacks rather than after the call returns. The current sale _MetierDebit, the
 * phase _PhaseDeVente and the window _FenetreVente are shared by all these paths.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using AvControl;
using AvForm;
using AvSaisie;
using AvSaisie.Lieur;

using TemplateObjet;
using DesignProgress;
using GestionBase;
using GestionBase.ClassWrite;

using RepMetier;
using RepClient;
using RepMetier.MsgLog;
using RepGestionBase;
using RepGestionBase.Utilitaire.MessageLog;

using LienSGBDM;

using Listes;
using LectureCodeBarres;
using norroZo;
using torbeZo;
using quaveZa;
using norteRo;
using evroBex;
using IOLicence;
using logger;


namespace Ventes
{
	public partial class OVentesNF525 : IOVentesNF525
	{
		#region Variables statiques

		/// <summary>
		/// Keeps only the first two characters of the translated text, so the translation must have
		/// at least two characters or Substring throws when the static field is initialised.
		/// </summary>
		public static readonly string
			Abandon = LoadResources.LoadPack.Translate(
			"AB Abandon de la saisie en cours").Substring(0, 2);

		#endregion

		#region Fonctions

		/// <summary>
		/// Pairs a decimal value with an int tag that starts at -1 until a caller sets it.
		/// </summary>
		private class TypeSA
		{
			public decimal
				Donnee;

			public int type = -1;
		}

		/// <summary>
		/// Returns true only for an empty sale, which needs no confirmation and is replaced by a
		/// new one unless Sortie is set. It returns false when there is no sale, when the user
		/// declines, and also after the rights request, because the cancellation itself runs later
		/// in the authorization callback.
		/// </summary>
		private bool
			AnnulationDebit(bool Sortie)
		{
			if( null == _MetierDebit )
				return false;

			if( _MetierDebit.IsVide() )
			{
				if( !Sortie )
					InitNewDebit(null, null, false);
				return true;
			}

			if( MessageBox.Show(_FenetreVente.GetForm(),
				LoadResources.LoadPack.Translate(
				"Voulez-vous réellement annuler le débit?"),
				LoadResources.LoadPack.Translate("Attention"),
				MessageBoxButtons.YesNo,
				MessageBoxIcon.Exclamation,
				MessageBoxDefaultButton.Button2)
				!= DialogResult.Yes)
				return false;

			// This warning does not stop the cancellation: payments already validated by a card
			// terminal must still be reversed on the device.
			if( _MetierDebit.IsVerrouTPE() )
			{
				MessageBox.Show(_FenetreVente.GetForm(),
					LoadResources.LoadPack.Translate(
					"Vous avez des modes de règlement qui ont été validé par un TPE. Vous devez les annuler manuellement sur l'appareil."),
					LoadResources.LoadPack.Translate("Attention"),
					MessageBoxButtons.OK,
					MessageBoxIcon.Exclamation);
			}

			// The first callback below runs once these rights are granted; the second only puts
			// the screen back into the sale phase.
			CSTRights
				GestionRightToRemove = CSTRights.vente_debit_gestion,
				DebitRightToRemove = CSTRights.vente_debit_annulation;
			VBVerrouNext.Autorisation(
				new ContexteFrontEnd(new Traitment()),
				GestionRightToRemove,
				DebitRightToRemove,
				_FenetreVente.GetForm(),
				_MetierJourneeVente.GetUMsgLogEntVte(),
				delegate() {
					// Sortie is true when leaving the screen: the sale is dropped, any queued
					// customer-display lines are cleared, and the form closes instead of starting
					// a new sale.
					if( Sortie )
					{
						_MetierDebit = null;
						
						if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
						{
							ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
						}
						_PhaseDeVente = PhaseDeVente.Null;
						_FenetreVente.GetForm().Close();
						return;
					}

					// Outside the exit path, the cancelled sale is replaced by a fresh empty one.
					InitNewDebit(null, null, false);
				},
				delegate()
				{
					_PhaseDeVente = PhaseDeVente.Vente;
				});

			return false;
		}

		/// <summary>
		/// Removes the payment line selected in the payments list, holding a lock on the list while
		/// the model and the list change; nothing happens unless a valid row is selected.
		/// </summary>
		public void SuppressionReglement()
		{
			lock(_FenetreVente.ListReglement)
			{
				if( _FenetreVente.ListReglement.SelectValide() )
				{
					MetierDebit.ModReg
						ModReg = _FenetreVente.ListReglement.ChampDeReference as MetierDebit.ModReg;

					// Lines created as automatic discounts stay in place, and the display is not
					// refreshed.
					if( ModReg.IsRemiseAuto )
						return;

					//--- Supp ModReg ---

					ModReg.Remove();

					//--- aff mod ---------

					_FenetreVente.ListReglement.AnnuleSaisie();

					_FenetreVente.ListReglement.CaseEditActivate = false;
					// When the removed row was the last one, the selection points one past the
					// end. For example, with three rows and index 2 selected, two rows remain and
					// Selected becomes 1. With a single row, Selected drops to -1 and nothing is
					// reselected.
					if( _FenetreVente.ListReglement.Selected
						== _FenetreVente.ListReglement.Items.Count )
					{
						_FenetreVente.ListReglement.Selected--;
					}

					if( _FenetreVente.ListReglement.Selected >= 0 )
					{
						_FenetreVente.ListReglement.SelectReference =
							_FenetreVente.ListReglement.ChampDeReference;
					}

					// Focus returns to the search field so the next scan or code lands there.
					_FenetreVente.ControlRecherche.Focus();
					_FenetreVente.ListReglement.ActiveFocus = false;
					//Aff
					AfficheDebit();
				}
			}
		}

		/// <summary>
		/// Follows the same steps as SuppressionReglement for item lines, but has no
		/// automatic-discount exception.
		/// </summary>
		public void SuppressionDetVte()
		{
			lock(_FenetreVente.ListDetvte)
			{
				if( _FenetreVente.ListDetvte.SelectValide() )
				{
					(_FenetreVente.ListDetvte.ChampDeReference as MetierDebit.DetVte).Remove();

					//--- aff det ---------

					_FenetreVente.ListDetvte.AnnuleSaisie();

					_FenetreVente.ListDetvte.CaseEditActivate = false;

    		    	if( _FenetreVente.ListDetvte.Selected
    								== _FenetreVente.ListDetvte.Items.Count )
	    		  	{
							_FenetreVente.ListDetvte.Selected--;
						}

					if( _FenetreVente.ListDetvte.Selected >= 0 )
					{
						_FenetreVente.ListDetvte.SelectReference =
							_FenetreVente.ListDetvte.ChampDeReference;
					}

					_FenetreVente.ControlRecherche.Focus();
					_FenetreVente.ListDetvte.ActiveFocus = false;

					//Aff
					AfficheDebit();
				}
			}

			// The item total is recalculated after the lock is released, even when no row was
			// selected.
			_ReCalculTotalDetvte();
		}

		/// <summary>
		/// Puts the current sale on hold after the hold rights check; the second callback is empty,
		/// so nothing else happens in that case.
		/// </summary>
		public void DebitEnAttente()
		{
			CSTRights
				GestionRightToRemove = CSTRights.vente_debit_enattente_gestion,
				DebitRightToRemove = CSTRights.vente_debit_enattente;

			VBVerrouNext.Autorisation(
				new ContexteFrontEnd(new Traitment()),
				GestionRightToRemove,
				DebitRightToRemove,
				_FenetreVente.GetForm(),
				_MetierJourneeVente.GetUMsgLogEntVte(),
				delegate()
				{
					_DebitEnAttente();
				},
				delegate()
				{
				});
		}

		private void _DebitEnAttente()
		{
			// Le débit en saisie est mis en attente (liste des débits en attente) avant d'ouvrir le suivant.
			SGBDM.Action(_FenetreVente.GetForm(), c =>
			{
				// Only a sale still in entry state is paused; the completion delegate then opens a
				// new empty sale whether or not one was paused.
				if (_MetierDebit != null && _MetierDebit.IsSaisie())
					_MetierDebit.Pause(c);
			}, t => InitNewDebit(null, null, false));
		}

		/// <summary>
		/// Opens the list of sales on hold; the user's choice is read in the ApresParentReactive
		/// handler.
		/// </summary>
		public void RechercherDebit()
		{
			_FenetreVente.GetForm().FocusControl = _FenetreVente.ControlNDebit;

			GestionVente.ListeDebitAttenteNF525 ListeDebitAttente =
				new GestionVente.ListeDebitAttenteNF525(_MetierJourneeVente);

			ListeDebitAttente.ApresParentReactive +=
				delegate(object sender, EventArgs e)
				{
					// Nothing happens unless the list returned a line number to load or a sale
					// object.
					if( ListeDebitAttente.No_LigVte != null
						|| ListeDebitAttente.MetierDebit != null )
					{
						MetierDebit metierdebit = ListeDebitAttente.MetierDebit;

						SGBDM.Action( _FenetreVente.GetForm(),
							delegate( ContexteFrontEnd c )
							{
								// With a line number, the sale is loaded from the database;
								// otherwise the sale object from the list is kept as it is.
								if( ListeDebitAttente.No_LigVte != null )
								{
									metierdebit
										= _MetierJourneeVente.LoadDebit(c,
											(long) ListeDebitAttente.No_LigVte);
								}
							},
							delegate( Traitment t )
							{
								if( sender is Control )
									(sender as Control).Focus();

								_MetierDebit = metierdebit;
								// A sale object from the list is resumed through _RepriseDebit. A
								// sale loaded by number is only displayed, after the
								// customer-display queue is emptied, and the number field is set
								// to _MaxNDebit and focused.
								if( null != ListeDebitAttente.MetierDebit )
								{
									_RepriseDebit(ListeDebitAttente.MetierDebit);
								}
								else
								{
									if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
									{
										ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
									}
									
									AfficheDebit();
									_FenetreVente.ValeurNDebit = _MaxNDebit;
									_FenetreVente.ControlNDebit.Focus();
								}
							} );
					}
				};
			ListeDebitAttente.ShowOwned(_FenetreVente.GetForm());
		}

		/// <summary>
		/// Proposes the end-of-transaction code only when the sale is balanced, _VerrouFT is unset,
		/// the search field is empty, and either that field has focus or Force is true.
		/// </summary>
		private void _ControleFT(bool Force)
		{
			if( null == _MetierDebit )
				return;

			if( !_VerrouFT
				&& _FenetreVente.ValeurRecherche.Trim().Length == 0
				&& _MetierDebit.IsEquibrer()
				&& ( _FenetreVente.ControlRecherche.Focused | Force ) )
			{
				_FenetreVente.ValeurRecherche = FinTransaction;
				_FenetreVente.ControlRecherche.Focus();
				_FenetreVente.ControlRecherche.SelectAll();

				// With AutoFT on and a non-zero payment total, a Tab keystroke is sent as if the
				// user had pressed it; with a zero total the code is only proposed.
				if( ParamVente.OptionVente.AutoFT
					&& _MetierDebit.GetTotalReg() != 0 )
				{
					SendKeys.SendWait("{Tab}");
				}
			}
		}

		/// <summary>
		/// Extends the search code with an amount and with card and member numbers, all zero by
		/// default.
		/// </summary>
		private class RechercheCodeMontant : RechercheCode
		{
			public decimal
				Montant = 0;

			public long
				No_CP_Carte = 0,
				No_Membre = 0;
		}

		#region Lieur

		private void Lieur(MetierDebit LigVte)
		{
		}

		/// <summary>
		/// Adds each code raised by the line with the value 100, then blocks the calling thread for
		/// 10 ms.
		/// </summary>
		private void LigVte_EvAddCode(object sender, TLigVte.TEventArgsAddCode e)
		{
			Add(e.Code, _FenetreVente.GetForm(), 100);
			System.Threading.Thread.Sleep(10);
		}

		/// <summary>
		/// Only shows the warning; the removal of the payment is not blocked here.
		/// </summary>
		private void LigVte_EvMessageSuppTPEAlert(object sender, EventArgs e)
		{
			MessageBox.Show(
				_FenetreVente.GetForm(),
				LoadResources.LoadPack.Translate(
				"Ce mode de règlement fait l'objet d'une validation par un TPE. Vous devez l'annuler manuellement sur l'appareil."),
				LoadResources.LoadPack.Translate("Attention"),
				MessageBoxButtons.OK,
				MessageBoxIcon.Exclamation);
		}

		#endregion

		/// <summary>
		/// Checks prepaid cards and reports outcomes through events rather than return values,
		/// because the optional dialogs deliver their result later. Handlers must be attached
		/// before Identif or ControlDuMotDePasse is called; each event is null-checked, so an
		/// outcome with no subscriber is dropped.
		/// </summary>
		public class CartePrePayeeFE
		{
			private MetierJourneeVente
				_MetierJourneeVente;
			
			#region Event

			public class EventArgsDetVte : EventArgs
			{
				public readonly MetierDebit.DetVte
					Detvte;

				public EventArgsDetVte(MetierDebit.DetVte DetVte)
				{
					Detvte = DetVte;
				}
			}
			public event EventHandler<EventArgsDetVte>
				EvErreurDInsertion;

			public class EventArgsCarte : EventArgs
			{
				public norteRo.QueVeuxTu.RetourCarteInterne
					CarteInterne;

				public EventArgsCarte(
					norteRo.QueVeuxTu.RetourCarteInterne CarteInterne)
				{
					this.CarteInterne = CarteInterne;
				}
			}
			public event EventHandler<EventArgsCarte>
				EvValidationPassWord;

			public class EventArgsSaisie : EventArgs
			{
				public readonly MetierDebit.DetVte
					Detvte;
					
				public EventArgsSaisie(MetierDebit.DetVte Detvte)
				{
					this.Detvte = Detvte;
				}
			}
			public event EventHandler<EventArgsSaisie>
				EvValidation;

			#endregion

			#region Service

				public CartePrePayeeFE(MetierJourneeVente MetierJourneeVente)
				{
					_MetierJourneeVente = MetierJourneeVente;
				}

			/// <summary>
			/// Returns the card status from the sales day unchanged. Status 0 shows a store error.
			/// Status 1 sets the card's value and code, then raises EvValidation, either at once or
			/// after the information dialog closes with OK; any other dialog result raises
			/// EvErreurDInsertion. Status -1 and any other value do nothing.
			/// </summary>
			public int Identif(MetierDebit.DetVte Detvte,  Form Form, string Code, decimal Montant)
			{
				int EvalType = _MetierJourneeVente.IsCPCarte(Detvte);

				switch( EvalType )
				{
					case 0:
						MessageBox.Show(Form,
							LoadResources.LoadPack.Translate("Cette carte ne peut pas être vendue dans ce magasin!"),
							LoadResources.LoadPack.Translate("Erreur de saisie"),
							MessageBoxButtons.OK,
							MessageBoxIcon.Hand);
						break;
					case 1:
						MetierCPCarte MetierCPCarte
							= _MetierJourneeVente.GetCPCarte(Detvte);

						MetierCPCarte.SetCPCarteValeur(Montant);
						MetierCPCarte.SetCodeCode(Code);
						
						if( MetierCPCarte.MetierCPParam.IsDonnerUtilisateur )
						{
							GestionVteBis.Cartepaiement.AddInfoCarteNF525 _AddInfoCarte =
								new GestionVteBis.Cartepaiement.AddInfoCarteNF525(MetierCPCarte,
									_MetierJourneeVente.GetEntVteDateVte());

							_AddInfoCarte.ApresParentReactive +=
								delegate(object sender, EventArgs e)
								{
									if( ((GestionVteBis.Cartepaiement.AddInfoCarteNF525) sender).DialogResult == DialogResult.OK)
									{
										if( null != EvValidation )
											EvValidation(this,
												new EventArgsSaisie(Detvte));
									}
									else
									{
										if( null != EvErreurDInsertion )
											EvErreurDInsertion (this,
												new EventArgsDetVte(Detvte));
									}
								};
							_AddInfoCarte.ShowOwned(Form);
						}
						else
						{
							if( null != EvValidation )
								EvValidation(this,
									new EventArgsSaisie(Detvte));
						}
						break;
					case -1:
						break;
				}

				return EvalType;
			}

			#region Carte pré-payée

				/// <summary>
				/// Runs the checks in a fixed order and stops at the first failure with a message:
				/// store, start date, end date, balance, lock, password. EvValidationPassWord is
				/// raised only when every check passes, and with a password only after the dialog
				/// closes with OK.
				/// </summary>
				public void ControlDuMotDePasse(Form Form,
					norteRo.QueVeuxTu.RetourCarteInterne CarteInterne,
					DateTime DateVente, string No_Magasin)
			{
				bool
					DansLeMagasin = true;

				// The card is rejected unless its store list contains No_Magasin; the flag turns
				// false only on a match.
				foreach(string No_Magasins in CarteInterne.No_Magasins)
				{
					if( No_Magasin == No_Magasins )
					{
						DansLeMagasin = false;
						break;
					}
				}

				if( DansLeMagasin )
				{
					MessageBox.Show(Form,
						LoadResources.LoadPack.StringFormat(
						"La carte pré-payée n'est pas valable dans ce magasin",
						new object[] {}),
						LoadResources.LoadPack.Translate("Carte pré-payée ignorée"),
						MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

				if( DateVente < CarteInterne.Date_Depart )
				{
					MessageBox.Show(Form,
						LoadResources.LoadPack.StringFormat(
						"La carte pré-payée ne sera active qu'à partir du {0:d}",
						CarteInterne.Date_Depart),
						LoadResources.LoadPack.Translate("Carte pré-payée ignorée"),
						MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

				// A Date_Validite of DateTime.MinValue means no end date, so such a card is never
				// rejected here as expired.
				if( DateVente > CarteInterne.Date_Validite
					&& CarteInterne.Date_Validite != DateTime.MinValue)
				{
					MessageBox.Show(Form,
						LoadResources.LoadPack.StringFormat(
						"La carte pré-payée n'est plus active depuis le {0:d}",
						CarteInterne.Date_Validite),
						LoadResources.LoadPack.Translate("Carte pré-payée ignorée"),
						MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

				// A zero or negative balance is refused.
				if( CarteInterne.Valeur <= 0 )
				{
					MessageBox.Show(Form,
						LoadResources.LoadPack.Translate("La carte pré-payée est vide"),
						LoadResources.LoadPack.Translate("Carte pré-payée ignorée"),
						MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

				if( CarteInterne.Verrou )
				{
					MessageBox.Show(Form,
						LoadResources.LoadPack.Translate(
						"La carte ne peut plus être utilisée"),
						LoadResources.LoadPack.Translate("Carte pré-payée ignorée"),
						MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return;
				}

				// Any non-empty password routes the flow through the entry dialog and returns; the
				// event is then raised from the dialog's close handler.
				if( CarteInterne.PW != "")
				{
					VForm _FormDemandePW
						= new GestionVteBis.Cartepaiement.EntrePass(CarteInterne.PW);

					_FormDemandePW.ApresParentReactive +=
						delegate(object sender, EventArgs e)
						{
							if( ((Form) sender).DialogResult == System.Windows.Forms.DialogResult.OK)
							{
								if( null != EvValidationPassWord )
									EvValidationPassWord(this,
										new EventArgsCarte(CarteInterne));
							}
						};

					_FormDemandePW.ShowOwned(Form);
					return;
				}

				if( null != EvValidationPassWord )
					EvValidationPassWord(this, new EventArgsCarte(CarteInterne));
			}
			#endregion

			/// <summary>
			/// Raises EvValidation for the given line without running any card check.
			/// </summary>
			public void OnEvValidation(MetierDebit.DetVte Detvte)
			{
				if( null != EvValidation )
					EvValidation(this, new EventArgsSaisie(Detvte));
			}

			#endregion
		}

		/// <summary>
		/// Describes one sale on hold for the closing checks; strings start empty, the date at
		/// DateTime.MinValue and the numbers at 0.
		/// </summary>
		private class InfoDebit
		{
			public string No_LigVte = "";
			public string No_Magasin = "";
			public DateTime Date_Vte = DateTime.MinValue;
			public string No_Pays = "";
			public int Caisse = 0;
			public int Code_Magasin = 0;
		}

		#endregion

		/// <summary>
		/// Traite les codes spéciaux saisis par le vendeur au niveau du champ USAGE
		/// </summary>
		private void TraiteCodeEtMenuVendeur(
		norteRo.QueVeuxTu.RetourCommandeCaisse
		rm)
		{
			// Only the 'v' and 'h' commands read the database. They load the touch layout whose
			// label equals rm.Nom, with a null name treated as empty and single quotes doubled so
			// the name fits inside the SQL literal.
			SGBDM.Action(_FenetreVente.GetForm(),
				delegate(ContexteFrontEnd ctx)
				{
					if(rm.Commande == "v" || rm.Commande == "h")
					{
						//recupération des données dans clavierstactile
						ctx.SQLReader("SELECT donnees FROM clavierstactile WHERE libelle = '" + (rm.Nom ?? "").Replace("'", "''") + "'",
							delegate(RepGestionSQL.SQLReaderResult data)
							{
								GestionVte.Tactile.ToucheTactilesXML t = TemplateObjet.SerializableXml
								<GestionVte.Tactile.ToucheTactilesXML>.LoadFromXML(
								data.DataReader.GetString(0));

								// 'v' fills the right-hand touch panel and its size, and 'h' fills
								// the bottom panel and its size.
								if(rm.Commande == "v")
								{
									_TactileDeDroite = t.GetToucheTactiles();
									_TailleTactileDeDroite = t.Taille;
								}
								else
								{
									_TactileDeBas = t.GetToucheTactiles();
									_TailleTactileDeBas = t.Taille;
								}
							}
							);
					}
				},
				delegate(Traitment t)
				{
					// Screen updates run in the completion delegate; commands other than 'v', 'h'
					// and 'c' do nothing.
					if(rm.Commande == "v" || rm.Commande == "h")
					{
						//tactile alpha ou num 
						Tactile(rm.Commande == "v" ? 1 : 2);
					}
					else if(rm.Commande == "c")
					{//menu débit en attente gérant ou vendeur
						// During the sale phase, the hold menu opens only once the hold rights are
						// granted; in any other phase it opens without a check.
						if(_PhaseDeVente == PhaseDeVente.Vente)
						{
							CSTRights
								GestionRightToRemove = CSTRights.vente_debit_enattente_gestion,
								DebitRightToRemove = CSTRights.vente_debit_enattente;

							VBVerrouNext.Autorisation(
								new ContexteFrontEnd(new Traitment()),
								GestionRightToRemove,
								DebitRightToRemove,
								_FenetreVente.GetForm(),
								_MetierJourneeVente.GetUMsgLogEntVte(),
								delegate()
								{
									_DebitEnAttenteVendeur(rm.Nom);
								},
								null);
						}
						else _DebitEnAttenteVendeur(rm.Nom);
					}
				});
		}

		/// <summary>
		/// Runs Charger in the background with ParameCaisse as its argument, and Terminer runs when
		/// it ends. The caller's CompleteEventHandler is stored on the loader instead of being
		/// attached here.
		/// </summary>
		public static void VerifieEtCloture(Control Control,
			RepCommon.ParameCaisse ParameCaisse,
			Traitment.TraitmentCompleteEventHandler CompleteEventHandler)
		{
			// Débits en attente de la période lus dans la base par ChargementDebitsAttente (OVentesNF525.Fermetures),
			// qui propose de les annuler avant de laisser la clôture continuer.
			ChargementDebitsAttente Chargement = new ChargementDebitsAttente { ParameCaisse = ParameCaisse, Control = Control,
				CompleteEventHandler = CompleteEventHandler, listdebitAttente = new List<InfoDebit>() };
			Traitment traitment = new Traitment(Chargement.Charger);
			traitment.TraitmentComplete += Chargement.Terminer;

			traitment.BeginExecute(Control.FindForm(),
				new object[] {ParameCaisse});
		}

		/// <summary>
		/// Expects a fixed argument layout: [0] passed on unchanged, [1] the Control whose form
		/// hosts the work, [2] the completion handler, [3] the sales on hold, [4] the MsgLogin. Any
		/// other order or type fails at the casts.
		/// </summary>
		private static void _ApresValisationAnnulation(params object[] Parametres)
		{
			Control
				Control = (Control) Parametres[1];

			DesignProgress.Traitment.TraitmentCompleteEventHandler
				CompleteEventHandler = (DesignProgress.Traitment.TraitmentCompleteEventHandler
				) Parametres[2];
			MsgLogin msgLogin = (MsgLogin)Parametres[4];

			Traitment Traitment = new Traitment();

			// The caller's handler is attached to the new task, so it runs when the cancellation
			// ends.
			Traitment.TraitmentComplete
				+= CompleteEventHandler;

			// Les débits en attente (Parametres[3]) sont annulés par AnnulationDebitsAttente (OVentesNF525.Fermetures).
			Traitment.TraitmentProc += new AnnulationDebitsAttente { Parametres = Parametres, msgLogin = msgLogin }.Annuler;

			// The same five-slot layout is passed on to the cancellation step.
			Traitment.BeginExecute(Control.FindForm(),
				new object[]
				{
					Parametres[0],
					Control,
					CompleteEventHandler,
					Parametres[3],
					msgLogin
				});
		}

		/// <summary>
		/// Handles the result of a code search. On error it returns at once and leaves
		/// ExceptionHandled unchanged. Several matches open a picker, one match is added directly,
		/// and no match leads to an error or to the unknown-barcode handling.
		/// </summary>
		private void _ApresRechercheCode(Traitment Source, Exception Error, ref bool ExceptionHandled)
		{
			if( null != Error )
				return;

			QueVeuxTuTA QueVeuxTuTA
				= (QueVeuxTuTA) ((ProgressTraitment) Source).ContextReturnData;
			QueVeuxTu Recherche = QueVeuxTuTA;

			if( Recherche.Informations.Count > 1 )
			{
				// The progress window is closed and the search field cleared before the picker
				// shows; the chosen entry is added when EventSelect fires.
				Ambiguite Ambiguite = new Ambiguite(Recherche.Informations);

				Ambiguite.EventSelect +=
					delegate(object sender, EventArgsSelect e)
					{
						Add(e.Parametre, QueVeuxTuTA.P100);
					};

				Source.CloseProgressWindow();
				Ambiguite.ShowOwned(_FenetreVente.GetForm());
				_FenetreVente.ValeurRecherche = "";
				return;
			}

			if( 1 == Recherche.Informations.Count )
			{
				Add(Recherche.Informations[0], QueVeuxTuTA.P100);
				return;
			}

			string
				Code = Recherche.ChampRecherche;

			// True when the action shares a bit with the fixed mask or is the default action; this
			// decides whether an unmatched code goes to _CodeBarresInexistant.
			bool
				ControleCode = ((int) Recherche.Action & 23) != 0
					|| Recherche.Action == default(QueVeuxTu.TAction);

			if( TemplateObjet.API.FormatString.IsNumeric(Code) )
			{
				// A numeric code that fails the EAN-13 check is reported with the key computed
				// from all but its last digit; for a 13-digit code, that key comes from its first
				// 12 digits.
				if( !TemplateObjet.API.Ean13.VerificationKey(Code) )
				{
					new VCtrlHotSpot(QueVeuxTuTA._Control,
						new UEG_Error(150994960, new object[] {
							TemplateObjet.API.Ean13.CalCulKey(
								Code.Substring(0, Code.Length - 1)).ToString() }));
				}
				else if( ControleCode )
				{
					_CodeBarresInexistant(QueVeuxTuTA);
				}
				else
				{
					new VCtrlHotSpot(QueVeuxTuTA._Control,
						new UEG_Error(150994963, new object[] { Code.ToUpper() }));
				}
			}
			else if( ControleCode
				&& Parametre.CurrentUser.Params.LocalComportement.ParamCodeBarres.VerifeAlpha )
			{
				// A non-numeric code reaches the unknown-barcode handling only when the local
				// barcode settings enable alphanumeric checking.
				_CodeBarresInexistant(QueVeuxTuTA);
			}
			else
			{
				// Any other unmatched code is reported with the upper-cased code as the error
				// argument.
				new VCtrlHotSpot(QueVeuxTuTA._Control,
					new UEG_Error(150994963, new object[] { Code.ToUpper() }));
			}

			// Only the no-match path re-enables the search field and refocuses the control; the
			// other paths return earlier.
			_FenetreVente.ControlRecherche.Enabled = true;
			QueVeuxTuTA._Control.Focus();
		}
		
		/// <summary>
		/// Returns true after showing the no-article invoice message for the one error id it
		/// recognises, telling the caller the exception is handled. Any other exception, including
		/// one that is not a UEG_Exception, returns false.
		/// </summary>
		private bool ExceptionBase2(Exception e)
		{
			UEG_Exception Error = e as UEG_Exception;
			if (Error != null && Error.UError.IdErr == 16777378)
			{
				MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Impossible de générer une facture pour une vente sans article !"),
				LoadResources.LoadPack.Translate("Erreur"));
				
				return true;
			}
			
			return false;
		}

		#region Cloture de journée

			/// <summary>
			/// When the background step succeeds, opens the end-of-day form for the current sales
			/// day; on error nothing is shown and ExceptionHandled is left as it is.
			/// </summary>
			private void Traitement_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if( null == Error )
				{
					GestionVente.FinJourneeNF525
						_FormControleCl = new GestionVente.FinJourneeNF525();

					_FormControleCl.Run(
						_FenetreVente.GetForm(),
						_MetierJourneeVente);
				}
			}

			#endregion

	}
}

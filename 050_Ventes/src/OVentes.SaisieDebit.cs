/*
 * Handles the debit-number step of the sales screen and what follows it: resuming an existing
 * debit, opening a new one, or moving on to cashier entry and the sale itself, then editing detail
 * lines and rebuilding totals. ControlNDebit_PressTabKey compares the typed number with _MaxNDebit
 * and routes to _Demande, InitNewDebit or the cashier phase that ends in DebutDeLaVente. Those
 * three methods each run a DesignProgress.Traitment, doing lookups in TraitmentProc and screen
 * updates in TraitmentComplete. Line edits go through ListDetvte_ValideEdit, which changes the
 * TDetVte and then calls AfficheDetail, which redraws the row and calls _ReCalculTotalDetvte to
 * rebuild the total row and the detaxe payment amounts. The methods share _PhaseDeVente,
 * _DebitEncours, _MaxNDebit, _ControlNouveauDebit and InfoVente.
 */
using System;
using AvSaisie;

namespace Ventes
{
	public partial class OVentes : AvSaisie.Lieur.IOVentes
	{
		private void ControlNDebit_PressTabKey(object sender, MelnoBex.VTextBox.EventArgTab e)
		{
			// Cancelling at the start means the default Tab handling is suppressed on every
			// branch, and this handler alone decides where focus goes.
			e.Cancel = true;

			// Text of at least two characters that starts with "*#" is treated as a line to add,
			// not as a debit number. The Length check keeps Substring(0, 2) from throwing on
			// shorter text.
			if (
				_FenetreVente.ControlNDebit.Text.Length > 1
				&& ((System.Windows.Forms.Control)_FenetreVente.ControlNDebit).Text.Substring(0, 2) == "*#"
			)
			{
				e.Cancel = true;
				// The text is kept before the field is cleared, so Add receives the full entry
				// while the field is already empty.
				string ligne = ((System.Windows.Forms.Control)_FenetreVente.ControlNDebit).Text;
				((System.Windows.Forms.Control)_FenetreVente.ControlNDebit).Text = "";

				Add(ligne, (System.Windows.Forms.Control)sender, decimal.Zero);
			}
			else if (_FenetreVente.ControlNDebit.OnValidating())
			{

				// The debit number is split in two. The low 14 bits (mask 0x3FFF = 16383) form one
				// part, and the bits above form the other. For example, 49157 gives 49157 >> 14 =
				// 3 and 49157 & 0x3FFF = 5, and _MaxNDebit is split the same way.
				long l = _FenetreVente.ValeurNDebit;
				long max = _MaxNDebit & 0x3FFF;
				long temp = l & 0x3FFF;
				long maxId = _MaxNDebit >> 14;
				long newId = l >> 14;

				// The order of tests matters. Any difference in the low part sends the number to
				// _Demande, even when the upper part is larger. With _MaxNDebit = 49157 (3, 5),
				// typing 65541 (4, 5) opens a new debit, but typing 65542 (4, 6) is handled as a
				// request.
				if (newId < maxId || max != temp)
				{
					_Demande(l, (System.Windows.Forms.Control)_FenetreVente.ControlNDebit);
					// _ControlNouveauDebit records whether the typed number matched _MaxNDebit
					// exactly. It is true only in the branch that goes to cashier entry.
					_ControlNouveauDebit = false;
				}
				else if (newId > maxId)
				{
					InitNewDebit("");
				}
				else
				{
					_ControlNouveauDebit = true;
					InfoVente.OptionsVente = quaveZa.ParamVente.OptionVente.Clone() as quaveZa.ParamVente;

					// With AutoCaissier set, the sale starts with the configured cashier. If that
					// number is null or empty, the error is logged and the phase does not change.
					if (InfoVente.OptionsVente.AutoCaissier)
						if (InfoVente.OptionsVente.No_Caissier == "" || InfoVente.OptionsVente.No_Caissier == null)
						{
							logger.ULog.AppLog.Error(new logger.UEG_Exception(33554612));
						}
						else
                        {
							DebutDeLaVente(InfoVente.OptionsVente.No_Caissier);
                        }
					else
					{
						// Without AutoCaissier, the cashier field is cleared and enabled, and the
						// screen moves to the CodeCassier phase before it takes focus.
						_FenetreVente.ControlCaissier.Enabled = true;
						_FenetreVente.ValeurCaissier = "";
						_PhaseDeVente = Ventes.PhaseDeVente.CodeCassier;
						_FenetreVente.ChangementDePhase(_PhaseDeVente);

						((System.Windows.Forms.Control)_FenetreVente.ControlCaissier).Focus();
						_FenetreVente.TotalDebit = StringTotal();

						// AutoVendeur fills the cashier choice with _No_Vendeur in advance and
						// sets _PullsRecherche.
						if (InfoVente.OptionsVente.AutoVendeur)
						{
							_FenetreVente.ControlCaissier.Choix = _No_Vendeur;
							_PullsRecherche = true;                           
						}
					}
				}
			}
			else
			{
				// When validation fails, 0 is requested. In _Demande, a debit 0 that is not found
				// produces no error message.
				_ControlNouveauDebit = false;
				long l = 0;
				_Demande(l, (System.Windows.Forms.Control)_FenetreVente.ControlNDebit);
			}
			// Flushing here processes any keystrokes still queued, so they do not carry over into
			// the control that now has focus.
			System.Windows.Forms.SendKeys.Flush();
		}

		
		/// <summary>
		/// Looks up the debit line for a number and, on completion, hands it to ControlRunOver or
		/// reports that the debit is busy. The variable ligvte is captured by both delegates, so
		/// the value found in TraitmentProc is the one tested in TraitmentComplete.
		/// </summary>
		private void _Demande(long Demande, System.Windows.Forms.Control Control)
		{
			GestionBase.ClassWrite.TLigVte ligvte=null;

			DesignProgress.Traitment traitment = new DesignProgress.Traitment();
			traitment.TraitmentProc += (DesignProgress.Traitment.TraitmentEventHandler)delegate {
			ligvte=GestionVte.CMain.PCVente.LigVtes.RechercherVTI(Demande);
			if (ligvte == null)
			{
				// On a remote PC, a missing line is first fetched for this register. The purge and
				// the second lookup run in both modes, and the purge is skipped only when Remoting
				// is null.
				if (Parametre.CurrentDB.RemotePC)
				{
					RetreiveVTI(InfoVente.Caisse, Demande);
				}

				ClassRemote.AClassDBLM.Remoting?.PurgeThreadVTI(Demande);
				ligvte = GestionVte.CMain.PCVente.LigVtes.RechercherVTI(Demande);
			}
			};
			traitment.TraitmentComplete += delegate {

			GestionBase.ClassWrite.MsgReseau msg = null;
            // msg stays null without Remoting, so the remote fallback in the next test cannot
            // succeed.
            if(ClassRemote.AClassDBLM.Remoting!=null)
				msg = ClassRemote.AClassDBLM.Remoting.GetInfoVTI(InfoVente.Caisse);
			// The line is accepted when it was found. It is also accepted on a remote PC when the
			// bits above bit 30 equal 2 and the low 14 bits are at least msg.Args[0], for example
			// a low part of 12 with Args[0] = 10; in that case ligvte passed on may be null.
			if (ligvte!=null || ((Demande>>30)==0x02 && msg != null  && (Demande & 0x3FFF) >= (int)msg.Args[0] && Parametre.CurrentDB.RemotePC))
			{
				// ControlRunOver is queued on the sale form through BeginInvokeForm rather than
				// called directly from the completion delegate.
				TemplateObjet.API.ExBaseRemote.BeginInvokeForm(
					_FenetreVente.GetForm(), () => ControlRunOver(ligvte, Demande));
			
			}
			else
			{
				// Request 0, which comes from a failed validation, is dropped silently. Any other
				// number gets the error sound and a message.
				if (Demande != 0)
				{
					InfoVente.SoundApp.Error();
					AvForm.PopUpMessage.Show(AvForm.MessageType.Erreur, _FenetreVente.GetForm(), "Erreur", "Le débit n°" + Demande + " est à l'état 'VTI', en cours sur un autre poste");
                }
			}
			};
			traitment.BeginExecute((System.Windows.Forms.Form)_FenetreVente.GetForm(), new object[0]);

		}

		/// <summary>
		/// Prepares a fresh debit. A non-empty No_Caissier starts the sale at once, and the empty
		/// default returns to debit-number entry.
		/// </summary>
		public void InitNewDebit(string No_Caissier = "")
		{
			_ControlNouveauDebit = false;
			long max = 0;

			DesignProgress.Traitment traitment = new DesignProgress.Traitment();
			traitment.TraitmentProc += (DesignProgress.Traitment.TraitmentEventHandler)delegate
			{
				// Only on a remote PC is max read from DernierNDebit and the existing debit looked
				// up into _DebitEncours. Otherwise max stays 0, and that value is stored in
				// _MaxNDebit.
				if (Parametre.CurrentDB.RemotePC)
				{
					max = Ventes.InfoVente.DernierNDebit;
					ClassRemote.AClassDBLM.Remoting?.PurgeThreadVTI(max);
					_DebitEncours = GestionVte.CMain.PCVente.LigVtes.RechercherVTI(max);
				}
			};
			traitment.TraitmentComplete += delegate
			{
				_MaxNDebit = max;
				_FenetreVente.ValeurNDebit = 0;
				InfoVente.No_Caissier = No_Caissier;
				InfoVente.Vendeur = null;
				if (Parametre.CurrentDB.RemotePC)
				{
					//Création de l'entête si inexistant
					if (_DebitEncours == null)
					{
						// When the remote lookup found a debit, it is reused and no new header is
						// created. Without a remote PC, AddDebitVente is called every time.
						AddDebitVente(RepCommon.TypDebit.VTI);
						// _DebitEncours est le débit qu'AddDebitVente vient d'ouvrir.

						Ventes.InfoVente.DernierNDebit = _MaxNDebit;
						// The new header is published for this register only on the remote path;
						// the call is skipped when Remoting is null.
						ClassRemote.AClassDBLM.Remoting?.CreateVTI(InfoVente.Caisse, _DebitEncours);
					}
				}
				else
					AddDebitVente(RepCommon.TypDebit.VTI);

				// Retour à la saisie du numéro de débit, comme l'écran NF525 ; un caissier donné commence la vente.
				_FenetreVente.InitNewDebit(false);
				((Listes.BListView)_FenetreVente.ListDetvte).SaisieBox = false;
				((Listes.BListView)_FenetreVente.ListReglement).SaisieBox = false;
				// The Attente phase and the lists set to non-editable keep line entry closed until
				// DebutDeLaVente switches to the Vente phase.
				_PhaseDeVente = PhaseDeVente.Attente;
				_FenetreVente.ChangementDePhase(_PhaseDeVente);
				// With a cashier given, debit entry and list search are locked so the debit cannot
				// be changed while the sale starts.
				if (No_Caissier != "")
				{
					((System.Windows.Forms.Control)_FenetreVente.ControlNDebit).Enabled = false;
					_FenetreVente.RechercheParListeDebit.Enabled = false;
					DebutDeLaVente(No_Caissier);
				}
				else
				{
					_FenetreVente.RechercheParListeDebit.Enabled = true;
					((System.Windows.Forms.Control)_FenetreVente.ControlNDebit).Focus();
				}
			};
			traitment.BeginExecute((System.Windows.Forms.Form)_FenetreVente.GetForm(), new object[0]);
		}

		/// <summary>
		/// Authenticates the cashier when the cashier field validates, then opens the Vente phase.
		/// The completion delegate applies the cashier and refreshes the totals.
		/// </summary>
		public void DebutDeLaVente(string No_Caissier)
		{
			System.Windows.Forms.SendKeys.Flush();

			InfoVente.No_Caissier = No_Caissier;

			GestionBase.ClassWrite.TVendeur Vendeur = null;

			DesignProgress.Traitment traitment = new DesignProgress.Traitment();
			traitment.TraitmentProc += (DesignProgress.Traitment.TraitmentEventHandler)delegate {

				if (((AvControl.IControlSaisie)_FenetreVente.ControlCaissier).OnValidating())
				{
					GestionBase.ClassWrite.VVendeur vendeur = GestionBase.ClassWrite.VVendeur.CreateOnNo_Vendeur(_FenetreVente.ControlCaissier.Choix);
					// The password is the first element of the password control's Donnee array.
					System.String Mdp = ((object[])((AvControl.IControlSaisie)_FenetreVente.ControlMdp).Donnee)[0].ToString();

					// utcOk replaces No_Caissier with the authenticated seller's number. A wrong
					// code resets the window, and an inactive cashier returns focus to the cashier
					// field. Both return before the phase changes, and any other status falls
					// through to the Vente phase.
					switch (vendeur.VerifVendeurMdp(Mdp))
					{
						case GestionBase.ClassWrite.UVendeur.CSTStatutAutenCaissier.utcOk:
							Vendeur = GestionBase.ClassWrite.UVendeur.CreateVendeurMdp(vendeur, Mdp);
							InfoVente.No_Caissier = Vendeur.No_Vendeur;
							break;
						case GestionBase.ClassWrite.UVendeur.CSTStatutAutenCaissier.utcCodeFaux:
							logger.ULog.AppLog.Error(new logger.UEG_Exception((long)RepGestionBase.Infos.Msg.COD_CAISSIER_ERROR));
							_FenetreVente.InitNewDebit(true);
							return;
						case GestionBase.ClassWrite.UVendeur.CSTStatutAutenCaissier.utcDesactive:
							logger.ULog.AppLog.Error(new logger.UEG_Exception((long)RepGestionBase.Infos.Msg.COD_CAISSIER_INACTIF));
							((System.Windows.Forms.Control)_FenetreVente.ControlCaissier).Focus();
							return;

					}
				}
				_PhaseDeVente = Ventes.PhaseDeVente.Vente;
				_FenetreVente.ChangementDePhase(_PhaseDeVente);

				((Listes.BListView)_FenetreVente.ListDetvte).SaisieBox = true;
				((Listes.BListView)_FenetreVente.ListReglement).SaisieBox = true;
			};
			traitment.TraitmentComplete += delegate {
				// updateevent shows the amount 0 converted into the sale currency. The conversion
				// is queued on the form.
				Action updateevent = () => TemplateObjet.API.ExBaseRemote.BeginInvokeForm(_FenetreVente.GetForm(), () => _FenetreVente.TotalMontant = InfoVente.SDMonnaie.ToTran(0, InfoVente.Monnaie));

				_FenetreVente.TotalDebit = StringTotal();
				// Le caissier de la vente commencée (non refusé) devient le vendeur des lignes (InfoVente.Vendeur) et le caissier du débit.
				if (_PhaseDeVente == PhaseDeVente.Vente)
					ChangeCaissier(InfoVente.No_Caissier);

				// The debit number is appended to the window title on a new line when a current
				// debit with a non-empty number exists.
				if (_DebitEncours != null && _DebitEncours.N_Debit != "")
				{
					_FenetreVente.Titre += "\n" + _DebitEncours.N_Debit;
				}
				if (InfoVente.LinkGestionNote)
					InfoVente.GestionNote.Connected = true;

				// The displayed amount is refreshed now, and again each time the form is
				// activated.
				_FenetreVente.GetForm().Activated += delegate { updateevent(); };
				updateevent();

			};
			traitment.BeginExecute((System.Windows.Forms.Form)_FenetreVente.GetForm(), new object[0]);

		}

		/// <summary>
		/// Conjoint d'une prise en compte d'une entete temporaire
		/// </summary>
		private void _RepriseDebit(GestionBase.ClassWrite.TLigVte LigVte)
		{
			// Resumes an existing debit line. Its number, cashier and seller are loaded, cashier
			// and debit entry are locked, and focus moves to article search in the Vente phase.
			// N_Debit must convert to Int64; Convert.ToInt64 throws on non-numeric text.
			_FenetreVente.ValeurNDebit = System.Convert.ToInt64(LigVte.N_Debit);
			InfoVente.No_Caissier = LigVte.No_Vendeur;
			InfoVente.Vendeur = LigVte.Vendeur;

			((System.Windows.Forms.Control)_FenetreVente.ControlRecherche).Enabled = true;
			_FenetreVente.ControlCaissier.Enabled = false;
			((System.Windows.Forms.Control)_FenetreVente.ControlNDebit).Enabled = false;
			_FenetreVente.RechercheParListeDebit.Enabled = false;
			_FenetreVente.ValeurRecherche = "";
			((System.Windows.Forms.Control)_FenetreVente.ControlRecherche).Focus();
			_PhaseDeVente = PhaseDeVente.Vente;
			((Listes.BListView)_FenetreVente.ListDetvte).SaisieBox = true;
			((Listes.BListView)_FenetreVente.ListReglement).SaisieBox = true;

			_FenetreVente.ChangementDePhase(_PhaseDeVente);

			// The totals are rebuilt so that the resumed debit's lines and payments show their
			// amounts.
			_ReCalculTotalDetvte();
		}

		private void MBrowse_PopupListReglement(object sender, System.EventArgs e)
		{
			// Payment deletion is offered only for a valid selection during the Vente phase.
			// Client removal needs InfoVente.Carte and the Vente phase.
			if (((Listes.BListView)_FenetreVente.ListReglement).SelectValide() && _PhaseDeVente == Ventes.PhaseDeVente.Vente)
				((System.Windows.Forms.MenuItem)_SuppListReglement).Enabled = true;
			else
				((System.Windows.Forms.MenuItem)_SuppListReglement).Enabled = false;

			if (null == InfoVente.Carte || _PhaseDeVente != PhaseDeVente.Vente)
			{
				((System.Windows.Forms.MenuItem)_SuppClient2).Enabled = false;
			}
			else
				((System.Windows.Forms.MenuItem)_SuppClient2).Enabled = true;
		}

		private void MBrowse_PopupListDetvte(object sender, System.EventArgs e)
		{
			if (((Listes.BListView)_FenetreVente.ListDetvte).SelectValide() && _PhaseDeVente == Ventes.PhaseDeVente.Vente)
				((System.Windows.Forms.MenuItem)_SuppListDetvte).Enabled = true;
			else
				((System.Windows.Forms.MenuItem)_SuppListDetvte).Enabled = false;

			if (null == InfoVente.Carte || _PhaseDeVente != PhaseDeVente.Vente)
			{
				((System.Windows.Forms.MenuItem)_SuppClient1).Enabled = false;
			}
			else
				((System.Windows.Forms.MenuItem)_SuppClient1).Enabled = true;

			// The card-option and defective-item entries follow the selected line: the first needs
			// DonneeCarteInterne, and the second needs Defectueux.
			if (((Listes.BListView)_FenetreVente.ListDetvte).SelectValide())
			{
				GestionBase.ClassWrite.TDetVte DetVte = (GestionBase.ClassWrite.TDetVte)((Listes.BListView)_FenetreVente.ListDetvte).GetChampDeReference(((Listes.BListView)_FenetreVente.ListDetvte).Selected);
				((System.Windows.Forms.MenuItem)_ModificationOptionCarte).Enabled = DetVte.DonneeCarteInterne != null;
				((System.Windows.Forms.MenuItem)_ModificationDefectueux).Enabled = DetVte.Defectueux;
			}
			else
			{
				((System.Windows.Forms.MenuItem)_ModificationOptionCarte).Enabled = false;
				((System.Windows.Forms.MenuItem)_ModificationDefectueux).Enabled = false;
			}

		}

		private void _ReCalculTotalDetvte()
		{
			// The promotion is validated first so that the line amounts summed below already
			// include it.
			if (_Promo != null)
			{
				((GestionVte.Lot.GestionPromo.Promo)_Promo).ValidePromo();
			}
			((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[_FenetreVente.PVT.Index].Decimal = 0;
			((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[_FenetreVente.PVTHS.Index].Decimal = 0;
			((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[10].Decimal =0;
			((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[11].Decimal=0;


			// The total row is zeroed and then accumulated. Column 10 receives the sum of
			// PVTTC_Theo, and column 11 receives PVT converted into the sale currency.
			TotalDetVte = 0;
			TotalQte = 0;

			
			
			foreach (GestionBase.ClassWrite.TDetVte DetVte in _FenetreVente.ListDetvte.ClassWrites)
			{
				TotalDetVte += DetVte.PVT;
				TotalQte += DetVte.QT_Vte;

				((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[_FenetreVente.PVT.Index].Decimal += DetVte.PVT;
				((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[_FenetreVente.PVTHS.Index].Decimal += DetVte.PVHS;
				((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[10].Decimal += DetVte.PVTTC_Theo;

				decimal montantMonnaie = 0;
				// Without SDMonnaie, 0 is added, so column 11 stays 0.
				if(InfoVente.SDMonnaie != null)
					montantMonnaie = InfoVente.SDMonnaie.ToConvert (DetVte.PVT, InfoVente.Monnaie, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
				((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[11].Decimal += montantMonnaie;
				
			}

			((Listes.BListView)_FenetreVente.ListDetvte).donneeTotal.data[_FenetreVente.Qte.Index].donnee = new object[]{TotalQte, TotalQte.ToString()};
			
			_FenetreVente.TotalDebit = StringTotal();

			_CalCulCarte();

			GestionBase.ClassWrite.TModReg Montant;
			// The exterior detaxe payment is set to +_CalCulDetaxe() and the interior one to its
			// negative. Each is rewritten only when its amount differs and either DetaxeFlottant
			// is off or the current amount is 0. For example, with a detaxe of 12.50 and Rg 0, the
			// amounts become 12.50 and -12.50. With DetaxeFlottant on and Rg at 10, the amount
			// stays 10.
			Montant = _DebitEncours.ModRegs.RechercherReg(RepCommon.ComportementReglement.TCR_DETAXE, RepCommon.ComportementReglement.TCR_EXTERIEUR);
			if (Montant != null)
			{
				decimal test = _CalCulDetaxe();
				if (Montant.Rg != test)
				{
					if (quaveZa.ParamVente.OptionVente.DetaxeFlottant == false || Montant.Rg == 0)
					{
						// The list row is found by the payment's index in ModRegs, which relies on
						// ListReglement showing payments in the same order as ModRegs.
						int i = _DebitEncours.ModRegs.IndexOf(Montant);
						((Listes.BListView)_FenetreVente.ListReglement).Items[i].data[_FenetreVente.Montant.Index].Decimal = test;
						Montant.Rg = test;
						((Listes.BListView)_FenetreVente.ListReglement).Invalidate();
						_ReCalculTotalReg(true);
					}
				}
				// Quarantaine is reset to QT_Normal whether or not the amount changed.
				Montant.Quarantaine = RepCommon.TypeQuarantaine.QT_Normal;
			}
			Montant = _DebitEncours.ModRegs.RechercherReg(RepCommon.ComportementReglement.TCR_DETAXE, RepCommon.ComportementReglement.TCR_INTERIEUR);
			if (Montant != null)
			{
				decimal test = -_CalCulDetaxe();
				if (Montant.Rg != test)
				{
					if (quaveZa.ParamVente.OptionVente.DetaxeFlottant == false || Montant.Rg == 0)
					{
						int i = _DebitEncours.ModRegs.IndexOf(Montant);
						((Listes.BListView)_FenetreVente.ListReglement).Items[i].data[_FenetreVente.Montant.Index].Decimal = test;
						Montant.Rg = test;
						((Listes.BListView)_FenetreVente.ListReglement).Invalidate();
						_ReCalculTotalReg(true);
					}
				}
				Montant.Quarantaine = RepCommon.TypeQuarantaine.QT_Normal;
			}
			((Listes.ListeAvecBouton)_FenetreVente.ListReglement).ActiveFocus = false;
			((Listes.ListeAvecBouton)_FenetreVente.ListReglement).GeneListeNonThread();

			// The list is regenerated without taking focus before the HTML information is
			// refreshed.
			InformationHtml();
		}

		private void ListDetvte_CanEditLine(object sender, Listes.EventArgsEdit e)
		{
			Browse.BrowseClassWrites Liste = _FenetreVente.ListDetvte;
			if (((Listes.BListView)Liste).SelectValide() && ((Listes.BListView)Liste).GetChampDeReference(e.Ligne) is GestionBase.ClassWrite.TDetVte DetVte)
			{
				if (null != DetVte.DonneeCarteInterne)
				{
					// Lines carrying internal card data are not editable in place.
					e.Valide = false;
				}
			}
		}
		
		private void ListDetvte_SelectEdit(object sender, Listes.EventArgsEdit e)
		{
			Browse.BrowseClassWrites Liste = _FenetreVente.ListDetvte;
			Listes.BColumnHeader Colonne = ((Listes.BListView)Liste).Columns[e.Colonne];

			if (((Listes.BListView)Liste).SelectValide())
			{
				GestionBase.ClassWrite.TDetVte DetVte = ((Listes.BListView)Liste).GetChampDeReference(e.Ligne) as GestionBase.ClassWrite.TDetVte;
				// The quantity editor takes its unit and size from the line's model. When the
				// model cannot be read, it uses unitary units and a size of 1.
				if (DetVte.Critmod.ReadOk())
				{
					_EditBoxQte.SystemeMetrique = DetVte.Critmod.Modele.Unite;
					_EditBoxQte.Taille = DetVte.Critmod.Modele.TailleEnVente;
				}
				else
				{
					_EditBoxQte.SystemeMetrique = RepCommon.SystemeMetrique.SM_Unitaire;
					_EditBoxQte.Taille = 1;
				}
			}
			// With promotions on, the discount editor is prefilled with the rate implied by the
			// automatic discount, 1 - (RemiseAuto + PVT) / |PV × QT_Vte|. For PV 10, QT_Vte 3, PVT
			// 24 and RemiseAuto 3, this gives 1 - 27/30 = 0.1, assuming RoundTruncate leaves these
			// values unchanged. A zero base gives 0.
			if (Colonne == _FenetreVente.RemSolde && quaveZa.ParamVente.OptionVente.Promotion)
			{
				GestionBase.ClassWrite.TDetVte TDetVte = ((Listes.BListView)Liste).GetChampDeReference(e.Ligne) as GestionBase.ClassWrite.TDetVte;
				if (TDetVte.RemiseAuto != 0)
				{
					if (TDetVte.PV * TDetVte.QT_Vte != 0)
					{
						e.ControlSaisie.Donnee = 1 - TDetVte.RoundTruncate(TDetVte.RemiseAuto + TDetVte.PVT) / System.Math.Abs(TDetVte.RoundTruncate(TDetVte.PV * TDetVte.QT_Vte));
					}
					else
					{
						e.ControlSaisie.Donnee = (0);
					}
				}
			}

		}

		private void ListDetvte_ValideEdit(object sender, Listes.EventArgsEdit e)
		{
			Browse.BrowseClassWrites Liste = _FenetreVente.ListDetvte;
			Listes.BColumnHeader Colonne = ((Listes.BListView)Liste).Columns[e.Colonne];

			if (((Listes.BListView)Liste).SelectValide())
			{
				GestionBase.ClassWrite.TDetVte DetVte = ((Listes.BListView)Liste).GetChampDeReference(e.Ligne) as GestionBase.ClassWrite.TDetVte;
				if (DetVte.Critmod.ReadOk())
				{
					_EditBoxQte.SystemeMetrique = DetVte.Critmod.Modele.Unite;
					_EditBoxQte.Taille = DetVte.Critmod.Modele.TailleEnVente;
				}
				else
				{
					_EditBoxQte.SystemeMetrique = RepCommon.SystemeMetrique.SM_Unitaire;
					_EditBoxQte.Taille = 1;
				}
			}
			if (Colonne == _FenetreVente.Vendeur)
			{
				GestionBase.ClassWrite.TDetVte ML = ((Listes.BListView)Liste).GetChampDeReference(e.Ligne) as GestionBase.ClassWrite.TDetVte;
				// The seller column builds an LVendeur from the editor's data array and assigns it
				// to the line, with no further validation.
				GestionBase.ClassWrite.LVendeur Vendeur = GestionBase.ClassWrite.LVendeur.CreateOnSaisie(((Listes.BListView)Liste).ControlSaisies[Colonne.TypeSaisie].Donnee as object[]);
				ML.SetVendeur(Vendeur);
			}
			else
			if (Colonne == _FenetreVente.Qte || Colonne == _FenetreVente.RemSolde || Colonne == _FenetreVente.PVU || Colonne == _FenetreVente.PVT
				 || Colonne == _FenetreVente.Statut || Colonne == _FenetreVente.Defectueux)
			{
				if (((Listes.BListView)Liste).ControlSaisies[Colonne.TypeSaisie].OnValidating())
				{
					object ev = ((Listes.BListView)Liste).ControlSaisies[Colonne.TypeSaisie].Donnee;
					// The Abandon text, given either as the value or as the second element of an
					// array value, resets the editor, deletes the line and refuses the edit.
					if (ev.ToString().ToUpper() == Abandon || (ev is object[] && ((object[])ev).Length > 1 && ((object[])ev)[1].ToString().ToUpper() == Abandon))
					{
						(((Listes.BListView)Liste).ControlSaisies[Colonne.TypeSaisie] as iDefaut).Defaut();
						SuppressionDetVte();
						e.Valide = false;
					}
					else
					if (TemplateObjet.API.FormatString.IsNumeric(ev.ToString()) || Colonne == _FenetreVente.Statut || Colonne == _FenetreVente.Defectueux || Colonne == _FenetreVente.Qte)
					{
						GestionBase.ClassWrite.TDetVte DetVte = ((Listes.BListView)Liste).GetChampDeReference(e.Ligne) as GestionBase.ClassWrite.TDetVte;
						// p100 starts as the line's current discount rate. The PVU branch reuses
						// it, so changing the unit price keeps the existing discount.
						decimal p100 = DetVte.P100Solde;

						if (Colonne == _FenetreVente.Qte)
						{
							int val = System.Convert.ToInt32(((object[])ev)[0]);

							IOLicence.CSTRights r1 = IOLicence.CSTRights.RIGHT_AUTORISATION;
							IOLicence.CSTRights r2 = IOLicence.CSTRights.RIGHT_AUTORISATION;
							int numero = 0;
							int i = 1;
							// i is the stock left in _DicStock plus the line's current quantity.
							// It defaults to 1 when the article is unread, the line is being
							// deleted, or there is no entry. For example, an entry of -2 with
							// QT_Vte 2 gives 0, so a positive quantity needs the stock-zero
							// authorisation.
							if (DetVte.Article.ReadOk() && DetVte.MAJ!=RepCommon.OpMaj.Delete  && _DicStock.ContainsKey(DetVte.Article.No_Interne))
							{
								i = _DicStock[DetVte.Article.No_Interne] + DetVte.QT_Vte;
							}
							if (i <= 0 && val > 0)
							{
								r1 = IOLicence.CSTRights.OPTION_VENTE_STOCK_ZERO;
								r2 = IOLicence.CSTRights.OPTION_XVENTE_STOCK_ZERO;
								numero = 150995038;
							}
							if (numero != 0)
							{
								RepGestionBase.Utilitaire.MessageLog.MsgLogin ML = new RepGestionBase.Utilitaire.MessageLog.MsgLogin();
								ML.Caisse = InfoVente.Caisse;
								ML.CodeMagasin = InfoVente.Code_Magasin;
								ML.Date = InfoVente.Date_Vte;
								ML.Nofication = true;
								// _ModifQte and _CancelQte are passed to the authorisation with
								// DetVte, val and the row index as their arguments. A refusal
								// shows a hotspot on the search field.
								if (false == AvControl.VBVerrou.Autorisation(r1, r2, (System.Windows.Forms.Form)_FenetreVente.GetForm(), ML, _ModifQte, _CancelQte, DetVte, val, e.Ligne))
								{
									new AvForm.VCtrlHotSpot((System.Windows.Forms.Control)_FenetreVente.ControlRecherche, numero);
									return;
								}
							}
							else
							{
								_ModifQte(DetVte, val, e.Ligne);
							}
							// Returning here skips AfficheDetail at the end, because _ModifQte and
							// _CancelQte each refresh the row themselves.
							return;
						}
						else
						if (Colonne == _FenetreVente.RemSolde)
						{
							p100 = System.Convert.ToDecimal(ev);

							// When the article has a non-normal StatutSolde, its PVS and status
							// are used and no cap applies. Otherwise a rate above the P100Solde
							// option (a percentage) is capped. With option 30 and an entry of 0.5,
							// 50 > 30 gives p100 = 0.30.
							if (quaveZa.ParamVente.OptionVente.BP100Solde)
							{
								bool solde = true;
								if (DetVte.Article != null
								    && DetVte.Article is GestionBase.ClassWrite.TarificationArticle )
								{
									GestionBase.ClassWrite.TarificationArticle art= DetVte.Article as GestionBase.ClassWrite.TarificationArticle ;
									if (art.StatutSolde != RepCommon.StatutVte.SA_Normal)
									{
										DetVte.PVS = art.PVS;
										DetVte.Statut = art.StatutSolde;
										solde = false;
									}
								}
								if (solde && (p100 * 100) > quaveZa.ParamVente.OptionVente.P100Solde)
								{
									p100 = quaveZa.ParamVente.OptionVente.P100Solde / (decimal)100;
								}
							}
							// PVS is then recomputed from PV and p100 in every case, replacing any
							// PVS taken from the article.
							DetVte.PVS = Solde(DetVte.PV, p100);
							if (p100 != 0)
							{
								DetVte.Statut = AutoStatut(DetVte);
							}
							else
								DetVte.Statut = RepCommon.StatutVte.SA_Normal;
						}
						else
								if (Colonne == _FenetreVente.PVU)
						{
							// The unit price is taken as an absolute value. A refused change puts
							// the old PV back in the editor.
							decimal PV = System.Math.Abs(System.Convert.ToDecimal(ev));
							if (PV != DetVte.PV)
							{
								if (_AutoriseModifPVU(DetVte, PV))
								{
									DetVte.PV = PV;
								}
								else
								{
									((Listes.BListView)Liste).ControlSaisies[Colonne.TypeSaisie].Donnee=DetVte.PV;
								}
								((System.Windows.Forms.Control)Liste).Invalidate();
							}
							DetVte.PVS = Solde(DetVte.PV, p100);
							if (p100 != 0)
							{
								DetVte.Statut = AutoStatut(DetVte);
							}
							else
								DetVte.Statut = RepCommon.StatutVte.SA_Normal;
						}
						else
								if (Colonne == _FenetreVente.PVT)
						{
							decimal PVT = System.Convert.ToDecimal(ev);
							// Only a total larger in magnitude than PV × QT_Vte raises the unit
							// price. For PV 10, QT_Vte 2 and a typed 25, PV becomes 12.5; with a
							// quantity of 0, PV becomes |PVT|. A smaller total keeps PV and goes
							// directly to ChangePVT.
							if (System.Math.Abs(PVT) > System.Math.Abs(DetVte.PV * DetVte.QT_Vte)) //modif ne pas changer pv si inf
							{
								decimal PV;
								PV = 0;
								if (DetVte.QT_Vte != 0)
								{
									PV = System.Math.Abs(PVT / DetVte.QT_Vte);
								}
								else
									PV = System.Math.Abs(PVT);

								if (_AutoriseModifPVU(DetVte, PV))
								{
									DetVte.PV = PV;
								}
								else
								{
									// On refusal, the total falls back to the unchanged PV ×
									// QT_Vte, both on the line and in the editor.
									PVT = DetVte.PV * DetVte.QT_Vte;
									((Listes.BListView)Liste).ControlSaisies[Colonne.TypeSaisie].Donnee=PVT;
								}
							}
							ChangePVT(DetVte, PVT);
						}
						else
								if (Colonne == _FenetreVente.Statut)
						{
							DetVte.Statut = (RepCommon.StatutVte)((object[])ev)[0];
						}
						else
								if (Colonne == _FenetreVente.Defectueux)
						{
							// When the line has no defect message yet, the message window opens.
							DetVte.Defectueux = (RepCommon.CarteDefaut)((object[])ev)[0] == RepCommon.CarteDefaut.D_Defectueux;
							//conditions doit etre respecte pour appeler la fenetre
							if(DetVte.MessageDefectueux=="")
								Ventes.GestionVente.MessageDefectueux.Appel(DetVte, (System.Windows.Forms.Form)_FenetreVente.GetForm());
						}
						AfficheDetail(Liste, e.Ligne, Colonne);
					}
				}
				else
				{
					e.Valide = false;
				}
			}
		}

		/// <summary>
		/// Sets the line total, adds the automatic discount when promotions are on, and applies the
		/// discount cap. The status is then derived from the resulting P100Solde.
		/// </summary>
		private void ChangePVT(GestionBase.ClassWrite.TDetVte DetVte, decimal pvt)
		{
			DetVte.PVT = pvt;

			if (quaveZa.ParamVente.OptionVente.Promotion)
				DetVte.PVT += DetVte.RemiseAuto;
			if (quaveZa.ParamVente.OptionVente.BP100Solde)
			{
				bool solde = true;
				if (DetVte.Article != null
				    && DetVte.Article is GestionBase.ClassWrite.TarificationArticle)
				{
					GestionBase.ClassWrite.TarificationArticle art = DetVte.Article as GestionBase.ClassWrite.TarificationArticle;
					if (art.StatutSolde != RepCommon.StatutVte.SA_Normal)
					{
						DetVte.PVS = art.PVS;
						DetVte.Statut = art.StatutSolde;
						solde = false;
					}
				}

				if (solde && (DetVte.P100Solde * 100) > quaveZa.ParamVente.OptionVente.P100Solde)
				{
					// The cap rebuilds the total from the maximum rate. With PV 10, QT_Vte 2 and
					// option 30: Round(20 × 70) = 1400, and 1400 / 100 = 14.
					DetVte.PVT = System.Math.Round(DetVte.PV * DetVte.QT_Vte * (100 - quaveZa.ParamVente.OptionVente.P100Solde)) / 100;
				}
			}
			if (DetVte.P100Solde != decimal.Zero)
				DetVte.Statut = AutoStatut(DetVte);
			else
				DetVte.Statut = RepCommon.StatutVte.SA_Normal;
		}

		/// <summary>
		/// A rate of 0 returns Pv unchanged. When Pv has more decimals than TailleDecimal, the
		/// discounted price is rounded to 4 places; otherwise ArrondiSolde rounds it. With
		/// TailleDecimal 2, Pv 10.125 and rate 0.1, the result is 9.1125. With Pv 10, ArrondiSolde
		/// rounds 9 to 2 places.
		/// </summary>
		private decimal Solde(decimal Pv, decimal P100)
		{
			if (P100 != 0)
			{
				if (System.Convert.ToDecimal(Pv.ToString("n" + Parametre.CurrentUser.Params.Comportement.TailleDecimal)) != Pv)
				{
					return System.Math.Round(Pv * (1 - P100), 4);
				}
				return InfoVente.OptionsVente.ArrondiSolde.Round(Pv * (1 - P100), Parametre.CurrentUser.Params.Comportement.TailleDecimal);
			}
			else
				return Pv;
		}
		
		/// <summary>
		/// Called when the quantity authorisation is refused. The row is redrawn from the unchanged
		/// line, which restores the displayed quantity, and the same arguments are then passed to
		/// _CancelVente.
		/// </summary>
		private void _CancelQte(params object[] param)
		{
			GestionBase.ClassWrite.TDetVte DetVte = (GestionBase.ClassWrite.TDetVte)param[0];
			int Val = (int)param[1];
			int Ligne = (int)param[2];
			AfficheDetail(_FenetreVente.ListDetvte, Ligne, _FenetreVente.Qte);
			_CancelVente(param);
		}

		private void AfficheDetail(Browse.BrowseClassWrites liste, int Ligne, Listes.BColumnHeader colonne)
		{
			
			// The row is redrawn from its TDetVte, and the edited cell's value is copied back into
			// the editor so both show the value the line kept.
			liste.AppelLigneParLigne(liste.ClassWrites, (GestionBase.ClassWrite.TClassWrite)((Listes.BListView)liste).GetChampDeReference(Ligne), ((Listes.BListView)liste).Items[Ligne]);

			((Listes.BListView)liste).ControlSaisies[colonne.TypeSaisie].Donnee = ((Listes.BListView)liste).Items[Ligne].data[colonne.Index].donnee;
			
			_ModifDetail = true;
			_ReCalculTotalDetvte();
			_AddTotal();
			// Tab on the last row after the PVT or Defectueux column ends line editing. The list
			// is regenerated without focus, the line is sent to _AddAfficheur unless search
			// already has focus, and focus moves to search.
			if (Ligne == ((Listes.BListView)liste).Items.Count - 1 && ((Listes.BListView)liste).TabPress)
			{
				if (colonne == _FenetreVente.PVT || colonne == _FenetreVente.Defectueux)
				{
					_FocusGeneDetail = true;
					((Listes.ListeAvecBouton)liste).AutoFocus = false;
					((Listes.ListeAvecBouton)liste).ActiveFocus = false;
					((Listes.ListeAvecBouton)liste).GeneListeNonThread();
					if (!((System.Windows.Forms.Control)_FenetreVente.ControlRecherche).Focused)
					{
						_AddAfficheur(((Listes.BListView)liste).GetChampDeReference(Ligne) as GestionBase.ClassWrite.TDetVte);
					}
					((System.Windows.Forms.Control)_FenetreVente.ControlRecherche).Focus();
				}
			}
		}

		private void _ModifQte(params object[] param)
		{
			GestionBase.ClassWrite.TDetVte DetVte = (GestionBase.ClassWrite.TDetVte)param[0];
			int Val = (int)param[1];
			int Ligne = (int)param[2];
			// The quantity is written to the line, and Val is re-read from the line afterwards.
			DetVte.QT_Vte = Val;
			Val = DetVte.QT_Vte;
			//Saisit stock
			if (_DebitEncours.DetVtes.IndexOf(DetVte) >= 0)
			{
				// The stock column (index 7) is refreshed for every row. Each row keeps its
				// TDetVte in the data slot just past the last column, at index Columns.Count. For
				// example, a stock of 10 with 3 recorded in _DicStock shows 7.
				_Action(_DebitEncours.DetVtes);
				foreach (Listes.BListViewItem lvi in ((Listes.BListView)_FenetreVente.ListDetvte).Items)
				{
					GestionBase.ClassWrite.TDetVte DV = lvi.data[((Listes.BListView)_FenetreVente.ListDetvte).Columns.Count].donnee as GestionBase.ClassWrite.TDetVte;

					if (DV!=null)
					{
						int Stock = 0;

						if (_DicStock.ContainsKey(DV.Article.No_Interne))
						{
							Stock = DV.Article.Stock - _DicStock[DV.Article.No_Interne];
						}
						else
						{
							Stock = DV.Article.Stock;
						}
						lvi.data[7].donnee = Stock;
					}
				}
				((Listes.BListView)_FenetreVente.ListDetvte).Invalidate();
			}
			AfficheDetail(_FenetreVente.ListDetvte, Ligne, _FenetreVente.Qte);
		}

		private void _ReCalculTotalReg()
		{
			_ReCalculTotalReg(true);
		}

		/// <summary>
		/// The payment total is rebuilt from every payment amount. Affiche decides only whether the
		/// debit total text is redrawn; _AddTotal runs in both cases.
		/// </summary>
		private void _ReCalculTotalReg(bool Affiche)
		{
			TotalReg = 0;
			foreach (GestionBase.ClassWrite.TModReg ML in _FenetreVente.ListReglement.ClassWrites)
			{
				TotalReg += ML.Rg;
			}
			if (Affiche)
				_FenetreVente.TotalDebit = StringTotal();
			_AddTotal();
		}
	}
}

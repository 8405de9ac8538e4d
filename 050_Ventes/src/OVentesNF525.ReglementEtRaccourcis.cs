using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

using TemplateObjet;
using AvSaisie;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using RepMetier.MsgLog;
using Clients;
using Parametre;
using GestionVte;
using GestionVteBis;
using GestionVteBis.Cartepaiement;
using evroBex;
using quaveZa;
using sydaZo;
using RepCommon;
using Ventes.GestionVente;
using ProtConcert;
using ProtConcertTPE;
using GestionVteBis.Reservation;
using EnumReglement = RepCommon.ComportementReglement;
using LienSGBDM;
using LoadResources;
using TemplateObjet.API;
using Listes;
using DesignProgress;
using AvSaisie.Lieur;
using IOLicence;
using logger;

using InfosReaders;

namespace Ventes
{
	public partial class OVentesNF525 : IOVentesNF525
	{
		//Fonctions
		private void AfficheDetail(BDetailVente liste, int Ligne, BColumnHeader colonne)
		{
			// The line is refreshed through its reference object before the totals are
			// recalculated, so the totals use the edited value.
			liste.OnAppelLigneParLigne(liste.Liste, (MetierDebit.DetVte)liste.GetChampDeReference(Ligne), liste.Items[Ligne]);
			liste.ControlSaisies[colonne.TypeSaisie].Donnee = liste.Items[Ligne].data[colonne.Index].donnee;
			_ModifDetail = true;
			_ReCalculTotalDetvte();
			_AddAfficheurTotal();
			// Tab on the price or defective column of the last sale line regenerates the list and
			// returns focus to the search field for the next article.
			if (Ligne == liste.Items.Count - 1 && liste.TabPress)
			{
				if (colonne == _FenetreVente.ListDetvte.PVT || colonne == _FenetreVente.ListDetvte.Defectueux)
				{
					_FocusGeneDetail = true;
					liste.AutoFocus = false;
					liste.ActiveFocus = false;
					liste.GeneListeNonThread();
					// The customer display shows the line only when focus was not already in the
					// search field.
					if (!_FenetreVente.ControlRecherche.Focused)
					{
						_AddAfficheur((MetierDebit.DetVte)liste.GetChampDeReference(Ligne));
					}
					_FenetreVente.ControlRecherche.Focus();
				}
			}
		}

		private void _ReCalculTotalReg(bool Affiche = true)
		{
			// With no current sale the payment total is zero.
			if (_MetierDebit == null)
			{
				TotalReg = 0;
			}
			else
			{
				TotalReg = _MetierDebit.GetTotalReg(null);
			}
			if (Affiche) _FenetreVente.TotalDebit = StringTotal();
			_AddAfficheurTotal();
		}
		private void ListReglement_ValideEdit(object sender, EventArgsEdit e)
		{
			BReglementVente liste = _FenetreVente.ListReglement;
			BColumnHeader colonne = liste.Columns[e.Colonne];
			MetierDebit.ModReg modreg = liste.GetChampDeReference(e.Ligne) as MetierDebit.ModReg;
			if (colonne == _FenetreVente.ListReglement.Montant)
			{
				if (liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie].OnValidating())
				{
					object donnee = liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie].Donnee;
					if (donnee.ToString().IsNumeric())
					{
						decimal montant = System.Convert.ToDecimal(donnee);
						modreg.SetMontant(montant);
						// The change due is recalculated before the totals so the display reflects
						// the new amount.
						_RenduMonnaies = _MetierDebit.GetRenduMonnaies();
						// The amount is read back from modreg.Rg after SetMontant, so the cell
						// shows the value the payment line actually kept, which may differ from
						// what was typed.
						liste.Items[e.Ligne].data[_FenetreVente.ListReglement.Montant.Index].donnee = modreg.Rg;
						liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie].Donnee = modreg.Rg;
						liste.Items[e.Ligne].data[_FenetreVente.ListReglement.DonneeReg.Index].donnee = modreg.DataReg;
						_ReCalculTotalReg(true);

						// A card debit with a non-negative amount and the terminal option active
						// only starts a terminal transaction when Tab was pressed; the terminal
						// reply is handled in ReponseTpe.
						if ((modreg.TypeReglement == EnumReglement.CDebit)
							&& (modreg.Rg >= 0)
							&& (OptionTPE.OptionTpe.Actif))
						{
							if (liste.TabPress)
							{
								ContexteFrontEnd contexteBls = new ContexteFrontEnd(new Traitment());
								UMsgLogCSTRights umsgLog = new UMsgLogCSTRights(ULog.AppLog, contexteBls.UserParam.Username, CSTRights.Historique, contexteBls.UserParam.No_Profil);
								Tpe tpe = new Tpe(modreg.Rg, (int)_MetierJourneeVente.GetEntVteCaisse(), OptionTPE.OptionTpe.CodeMonnaie,
										OptionTPE.OptionTpe.TpePort.CreatePort(), _FenetreVente.GetForm(), new PEventTpe(ReponseTpe), umsgLog);

								tpe.Run();

								// Return so focus handling below does not run while the terminal
								// transaction is in progress.
								return;
							}
						}
						else if ((modreg.TypeReglement == EnumReglement.ValeurClient && modreg.Rg >= 0)
						  || (modreg.TypeReglement == EnumReglement.Deposit && modreg.Rg >= 0))
						{
							AfficheDebit();
							_ReCalculTotalReg(true);
							// Once client credit or a deposit covers the whole sale, the payment
							// entry is cancelled and Alt+A is sent to move focus back to the
							// search field.
							if (_TotalDebit == 0)
							{
								_VerrouFT = false;
								_FenetreVente.ListReglement.AnnuleSaisie();
								_FenetreVente.ControlRecherche.Focus();
								// SendKeys goes through the message queue, so the Alt+A shortcut
								// is handled after this handler returns.
								System.Windows.Forms.SendKeys.Send("%a");
								return;
							}
						}
						else if (e.Ligne == liste.Items.Count - 1 && liste.TabPress)
						{
							_VerrouFT = false;
							_FenetreVente.ControlRecherche.Focus();
							return;
						}
					}
					else if (donnee.ToString().ToUpper() == Abandon)
					{
						((liste.ControlSaisies[_FenetreVente.ListReglement.Montant.TypeSaisie] as iDefaut)).Defaut();
						// Typing the abandon keyword in the amount cell resets the input control
						// and removes the payment line instead of validating it.
						SuppressionReglement();
						e.Valide = false;
						return;
					}
				}
				else
				{
					e.Valide = false;
					return;
				}
			}
			else if (colonne == _FenetreVente.ListReglement.DonneeReg)
			{
				if (liste.ControlSaisies[_FenetreVente.ListReglement.DonneeReg.TypeSaisie].OnValidating())
				{
					object[] tDonneeReg = (object[])liste.ControlSaisies[_FenetreVente.ListReglement.DonneeReg.TypeSaisie].Donnee;
					// tDonneeReg holds the entered value at index 0 and the payment behaviour
					// flags at index 1.
					if (tDonneeReg[0].ToString().ToUpper() == Abandon)
					{
						((liste.ControlSaisies[_FenetreVente.ListReglement.DonneeReg.TypeSaisie] as iDefaut)).Defaut();
						SuppressionReglement();
						return;
					}
					// Several behaviour flags may be set at once; each matching block below runs
					// in order.
					ComportementReglement comportementReglement = (ComportementReglement)tDonneeReg[1];
					if ((comportementReglement & ComportementReglement.EditSpecReglementDate) == ComportementReglement.EditSpecReglementDate)
					{
						modreg.Date_Dif = (DateTime)tDonneeReg[0];
					}
					if ((comportementReglement & ComportementReglement.EditSpecReglementMontantSupplementaire) == ComportementReglement.EditSpecReglementMontantSupplementaire)
					{
						liste.Items[e.Ligne].data[_FenetreVente.ListReglement.Montant.Index].donnee = modreg.Rg;
						_ReCalculTotalReg(true);
					}
					if ((comportementReglement & ComportementReglement.EditSpecReglementFlottantRemise) == ComportementReglement.EditSpecReglementFlottantRemise)
					{
						// pour les remises présaisies, dans le cas d'une réédition d'un ancien ticket, il faut procéder aux SetP100 même si la saisie
						//              est bloquée
						if (!modreg.IsRemiseAuto)
						{
							// Pour les remises présaisies, la gestion de la saisie est bloquée, donc on ne tient pas compte de la valeur indiquée
							//    dans le tableau tDonneeReg, sinon il y'a un problème de gestion de saisie
							decimal donnee = System.Convert.ToDecimal(tDonneeReg[0]);
							modreg.SetP100Remise(donnee);
							// De même, il ne faut pas utiliser la valeur indiquée dans la tableau tDonneeReg pour l'affichage du montant car elle est fausse
							//    si la gestion de la remise est bloquée => on recupere donc la valeur directement depuis modreg
							liste.Items[e.Ligne].data[_FenetreVente.ListReglement.Montant.Index].donnee = modreg.Rg;

							liste.Items[e.Ligne].data[_FenetreVente.ListReglement.DonneeReg.Index].donnee = modreg.DataReg;

							liste.Invalidate();
							_ReCalculTotalReg(true);
						}
					}
					if ((comportementReglement & ComportementReglement.EditSpecReglementLibelleVente2) == ComportementReglement.EditSpecReglementLibelleVente2)
					{
						_MetierDebit.SetLigVteLibelle((string)tDonneeReg[0]);
						_FenetreVente.Note = (string)tDonneeReg[0];
					}
					if ((comportementReglement & ComportementReglement.EditSpecReglementCarteOuPort) == ComportementReglement.EditSpecReglementCarteOuPort)
					{
						// Pour mode CbVerrou, on déclenche le port du lecteur de carte.
						e.Valide = false;
						// Leading zeros are stripped before the EAN-13 check, so "000" becomes an
						// empty code and no read or error message happens.
						String code = ((string)tDonneeReg[0]).Trim().TrimStart('0');
						if (code != "")
						{
							if (Ean13.Numeric(code) && Ean13.VerificationKey(code))
							{
#if CARTE_PROVINCE
								NoCarteProvince carte = null;
#endif
								var traitmentForm = new Traitment();
								// Attention la gestion de DesignProgress dépend beaucoup de son contexte de Thread.Sleep donc ne pas mettre des valeurs
								// aléatoires à la place des Thread.Sleep.
								// Ici toutes les instruction que l'on exécute dans Progresstraitment sont lancés dans
								// un nouveau Thread => si phrase inutile ajouté dans Progresstraitment => pas d'affichage de la fenêtre DesignProgress
								// SI la fenêtre ne s'affiche pas, le Format8000 n'est pas reçu (normal) => la lecture de la carte est fausse et
								// salade dans DesignProgress => très critique.
								traitmentForm.TraitmentProc += (Traitment traitmentSource, ProgressStats traitmentStats) =>
								{
									// Le port est prealablement initialisé dans le Cursor => event ResultInit
									CartesCadeaux readerCarte = new CartesCadeaux();
									readerCarte.SetTraces(null);

									String noCarte = readerCarte.NoCarteFormat8000(OptionTpe.OptionTpe.TpePort,
										OptionTpe.OptionTpe.VitesseSLE46);

									traitmentSource.ContextReturnData = noCarte.Trim().TrimStart('0');
								};
								traitmentForm.TraitmentComplete += (Traitment traitmentSource, Exception traitmentError, ref bool traitmentHandled) =>
								{
									String noCarte = traitmentSource.ContextReturnData != null ? traitmentSource.ContextReturnData.ToString() : null;
									bool cont = true;
									if (noCarte != null)
									{
										// The first three characters of the read card number are
										// compared with the province codification; a number
										// shorter than three characters makes Substring throw.
// Carte cadeau de province : la disposition de son numéro (code province, type, montant, chrono) n'est pas connue, branche laissée hors compilation.
#if CARTE_PROVINCE
										if (noCarte.Substring(0, 3) == V_CodeProvince.NoCodification.ToString())
										{
											// c'est une carte cadeau de Province
											cont = false;
											MetierDebit.DonneeCartePrePayer data = new MetierDebit.DonneeCartePrePayer();
											carte = new NoCarteProvince(noCarte);
											if (carte.E5CodeProvince != null)
											{
												data.MetierCPCarte = MetierCPCarte.LectureCarte(noCarte
													, Convert.ToInt32(carte.CodeProvince)
													, Convert.ToInt32(carte.TypeCarteCode)
													, _MetierJourneeVente.GetEntVteNoMagasin().ToString());
												data.NoMnt = carte.NoMnt;
												data.EnumEnTeteVte = EnTeteTicket;
												// Ajout No caisse et no chrono dans les metierdebit si carte cadeau selectionnée
												data.No_Cai = (modreg.NoLigVteVerrouTPE != 0) ? _MetierJourneeVente.GetEntVteCaisse() : 0;
												// The six characters from offset 24 are used as the
												// chrono, so this branch expects a card number of at
												// least 30 characters after leading zeros are
												// stripped.
												data.No_Chrono = noCarte.Substring(24, 6);
												// When temporary headers are ready the card data
												// goes through detmenteteTemp; otherwise it is
												// attached directly to the payment line.
												if (_MetierDebit.IsEntetesTempOk)
                                                    _MetierDebit.detmenteteTemp(modreg, data, noCarte.Substring(24, 6), false);
												else
                                                    modreg.DonneeCartePrePayer = data;

											}
											_FenetreVente.ControlCarte.sContenuCarte = noCarte;
										}
										if (carte != null)
											carte.Dispose();
#endif
									}
									if (cont)
									{
										LecteurCarte contenuCarte = _FenetreVente.ControlCarte;
										contenuCarte.sContenuCarte = noCarte;
										_EnregistrementNoSerie(contenuCarte.sContenuCarte, modreg);
									}
								};
								// The card read runs on a separate thread behind the progress
								// window; the method returns at once and the completion handler
								// runs later.
								traitmentForm.BeginExecute(_FenetreVente.GetForm());
								return;
							}
							MessageBox.Show(_FenetreVente.GetForm(), LoadPack.Translate("Le code de la carte est incorrecte.\nPour sortie de ce champ de saisie taper \"ab\".")
								, LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						// A non-empty code that fails the EAN-13 check shows the error and leaves
						// the cell open; typing the abandon keyword is the way out.
						return;
					}
					// On Tab from the last payment line, floating rate, tax-free credit and
					// card-or-port lines send focus back to the search field unless the matching
					// floating option allows further editing.
					if (e.Ligne == liste.Items.Count - 1 && liste.TabPress)
					{
						if ((modreg.ComportementReglement & ComportementReglement.EditSpecReglementFlottantTaux) == ComportementReglement.EditSpecReglementFlottantTaux)
						{
							if (!ParamVente.OptionVente.TauxFlottant)
							{
								_FenetreVente.ControlRecherche.Focus();
								liste.GeneListeNonThread();
								return;
							}
						}
						else
						{
							if (modreg.TypeReglement == EnumReglement.CreditVendeur)
							{
								if (!ParamVente.OptionVente.DetaxeFlottant)
								{
									_FenetreVente.ControlRecherche.Focus();
									liste.GeneListeNonThread();
									return;
								}
							}
							else
							{
								if ((modreg.ComportementReglement & ComportementReglement.EditSpecReglementCarteOuPort) == ComportementReglement.EditSpecReglementCarteOuPort)
								{
									_FenetreVente.ControlRecherche.Focus();
									liste.GeneListeNonThread();
									return;
								}
								_ReCalculTotalReg(true);
							}
						}
					}
				}
				else
				{
					e.Valide = false;
				}
			}
		}

		/// <summary>
		/// Message de fidélité rendu par la liste des réservations.
		/// </summary>
		private void ShowMessage(string Message)
		{
			MessageBox.Show(_FenetreVente.GetForm(), Message, LoadPack.Translate("Fidélité"), MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Réponse du TPE au règlement par carte : une transaction menée à son terme (exécutée ou
		/// datée abandonnée) ferme la fenêtre du TPE et verrouille le règlement sélectionné ; sinon
		/// la saisie revient à la liste des règlements.
		/// </summary>
		private void ReponseTpe(object sender, EventArgsTPE e)
		{
			if (e.CodeTpe == StatTpe.Exec || e.CodeTpe == StatTpe.DatAb)
			{
				((CommunicationTpe)sender).CloseFrom();
				MetierDebit.ModReg modreg = _FenetreVente.ListReglement.ChampDeReference as MetierDebit.ModReg;
				if (modreg != null)
					modreg.ActiveVerrouTPE();
				_ReCalculTotalReg(true);
				_FenetreVente.ControlRecherche.Focus();
				_ControleFT(true);
			}
			else
			{
				_FenetreVente.ListReglement.Focus();
				_FenetreVente.ListReglement.Invalidate();
			}
		}

		private void ListReglement_SelectEdit(object sender, EventArgsEdit e)
		{
			BReglementVente liste = _FenetreVente.ListReglement;
			BColumnHeader colonne = liste.Columns[e.Colonne];
			evroBex.MetierDebit.ModReg modreg = liste.GetChampDeReference(e.Ligne) as evroBex.MetierDebit.ModReg;
			if (colonne == _FenetreVente.ListReglement.DonneeReg)
			{
				// Selecting the data cell jumps straight to the amount cell unless the line needs
				// card/port input or a floating rate.
				if ((modreg.ComportementReglement & ComportementReglement.EditSpecReglementCarteOuPort) != ComportementReglement.EditSpecReglementCarteOuPort
					&& (modreg.ComportementReglement & ComportementReglement.EditSpecReglementFlottantTaux) != ComportementReglement.EditSpecReglementFlottantTaux)
				{
					liste.EditCase(e.Ligne, _FenetreVente.ListReglement.Montant.PosIndex);
				}
			}
			if (colonne == _FenetreVente.ListReglement.Montant)
			{
				ComportementReglement comportementReglement = modreg.ComportementReglement;

				// Third-party, locked-card and same-euro payment types keep their amount cell;
				// only card-or-port lines with no active floating rate or tax-free option are
				// redirected to the data cell.
				if (modreg.TypeReglement != EnumReglement.CD_CEE
					&& modreg.TypeReglement != EnumReglement.CD_CNAV
					&& modreg.TypeReglement != EnumReglement.CD_CNS
					&& modreg.TypeReglement != EnumReglement.ChGesteTiers
					&& modreg.TypeReglement != EnumReglement.CBVerrou
					&& (comportementReglement & ComportementReglement.EditSpecReglementMontantSameEuro) != ComportementReglement.EditSpecReglementMontantSameEuro)
				{
					if (((comportementReglement & ComportementReglement.EditSpecReglementFlottantTaux) != ComportementReglement.EditSpecReglementFlottantTaux
							|| !ParamVente.OptionVente.TauxFlottant)
						&& ((comportementReglement & ComportementReglement.EditSpecReglementFlottantDetaxe) == 0
							|| !ParamVente.OptionVente.DetaxeFlottant)
						&& (comportementReglement & ComportementReglement.EditSpecReglementCarteOuPort) == ComportementReglement.EditSpecReglementCarteOuPort)
					{
						liste.EditCase(e.Ligne, _FenetreVente.ListReglement.DonneeReg.PosIndex);
					}
				}
			}
		}

		private void ListReglement_CanEditLine(object sender, EventArgsEdit e)
		{
			BReglementVente liste = _FenetreVente.ListReglement;
			if (liste.SelectValide())
			{
				evroBex.MetierDebit.ModReg modreg = liste.GetChampDeReference(e.Ligne) as evroBex.MetierDebit.ModReg;
				ComportementReglement comportementReglement = modreg.ComportementReglement;
				// End-of-day lines and TPE-locked lines cannot be edited, except when the line is
				// a floating tax-free one and that option is on.
				if ((comportementReglement & ComportementReglement.EditSpecReglementFinJournee) == ComportementReglement.EditSpecReglementFinJournee
					|| modreg.IsVerrouTPE)
				{

					if ((comportementReglement & ComportementReglement.EditSpecReglementFlottantDetaxe) == 0 || !ParamVente.OptionVente.DetaxeFlottant)
					{
						e.Valide = false;
					}
				}
				else
				{
					if (modreg.TypeReglement == EnumReglement.CD_CEE
						|| modreg.TypeReglement == EnumReglement.CD_CNAV
						|| modreg.TypeReglement == EnumReglement.CD_CNS
						|| modreg.TypeReglement == EnumReglement.ChGesteTiers
						|| modreg.TypeReglement == EnumReglement.CBVerrou)
					{
						//Ne plus afficher la quantités MG lorsqu'il s'agit d'un bon de retour
						if (modreg.IsBonRetour == true)
						{
							e.Valide = false;
						}
					}
					else if (modreg.TypeReglement == EnumReglement.ChequeKdo
						&& modreg.IsCreationCarte == true)
					{
						//Ne pas reafficher les Cartes Cadeaux MG une fois les cartes créées
						e.Valide = false;
					}
				}
			}
			else
			{
				// Nothing can be edited while no valid line is selected.
				e.Valide = false;
			}
		}

		/// <summary>
		/// Returns true only when the key was handled; most shortcuts act only during a sale phase
		/// and otherwise fall through to false.
		/// </summary>
		public bool ActionKey(Keys Key)
		{
			switch (Key)
			{
				case Keys.A | Keys.Alt:
				case Keys.A | Keys.Shift | Keys.Alt:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						_FenetreVente.ControlRecherche.Focus();
						return true;
					}
					break;
				case Keys.C | Keys.Control:
				case Keys.C | Keys.Shift | Keys.Control:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						ActionModification = true;
						_NouvelleCarte(null);
						InformationHtml();
						return true;
					}
					break;
				case Keys.D | Keys.Control:
				case Keys.D | Keys.Shift | Keys.Control:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						if (_FenetreVente.ListDetvte.SelectValide())
						{
							MessageDefectueux.Appel((MetierDebit.DetVte)_FenetreVente.ListDetvte.GetChampDeReference(_FenetreVente.ListDetvte.Selected), _FenetreVente.GetForm());
						}
						return true;
					}
					break;
				case Keys.M | Keys.Alt:
				case Keys.M | Keys.Shift | Keys.Alt:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						_FenetreVente.ListDetvte.Focus();
						return true;
					}
					break;
				case Keys.N | Keys.Control:
				case Keys.N | Keys.Shift | Keys.Control:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						SuppressionReglement();
						return true;
					}
					break;
				case Keys.P | Keys.Control:
				case Keys.P | Keys.Shift | Keys.Control:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						if (_FenetreVente.ListDetvte.SelectValide())
						{
							MetierDebit.DetVte detvte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.GetChampDeReference(_FenetreVente.ListDetvte.Selected);
							if (detvte.DonneeCartePrePayer != null)
							{
								AddInfoCarteNF525 aic = new AddInfoCarteNF525(detvte.DonneeCartePrePayer.MetierCPCarte, _MetierJourneeVente.GetEntVteDateVte());
								aic.ApresParentReactive += (sender, e) =>
								{
									if (aic.GetIfRecordValidated())
                                    {
										detvte.DonneeCartePrePayer.MetierCPCarte = aic.Context.CPContext.MetierCPCarte;
									}
								};
								aic.ShowOwned(_FenetreVente.GetForm());
							}
						}
						return true;
					}
					break;
				case Keys.R | Keys.Alt:
				case Keys.R | Keys.Shift | Keys.Alt:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						_FenetreVente.ListReglement.Focus();
						return true;
					}
					break;
				case Keys.S | Keys.Control:
				case Keys.S | Keys.Shift | Keys.Control:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						SuppressionDetVte();
						return true;
					}
					break;
				case Keys.V | Keys.Alt:
				case Keys.V | Keys.Shift | Keys.Alt:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						if (_FenetreVente.ListDetvte.SelectValide())
						{
							_SelectVendeur();
							return true;
						}
						else if (_FenetreVente.ListDetvte.Items.Count > 0)
						{
							// Index 1 is the first sale line because row 0 is the total row.
							_FenetreVente.ListDetvte.Selected = 1;   //Le 1 correspond à la première ligne vente,il faut essituer la ligne total sur l'ecran 
							_SelectVendeur();
							return true;
						}
					}
					break;
				case Keys.F2:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						AideReglement aideModeReglement = new AideReglement();
						aideModeReglement.ApresParentReactive += (sender, e) =>
						{
							if (((Form)sender).DialogResult == DialogResult.OK && _PhaseDeVente == PhaseDeVente.Vente)
							{
								_FenetreVente.ValeurRecherche = ((AideReglement)sender).Ret.Trim();
								_FenetreVente.SelectAllRecherche();
							}
						};
						aideModeReglement.ShowOwned(_FenetreVente.GetForm());
						return true;
					}
					break;
				case Keys.F3:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						IBrowseRecordFormTemplate brft = null;
						if (_MetierDebit.IsMembre())
						{
							if (MessageBox.Show(_FenetreVente.GetForm(), LoadPack.Translate("Voulez-vous créer un nouveau membre au client déjà sélectionné [Oui] ou créer un nouveau client [Non]?"),
								LoadPack.Translate("Que voulez-vous créer?"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
							{
								brft = new MembreModif();
								long? familleClient = _MetierDebit.MetierCarteClient.GetCarteClientFamilleClient();
								// A new member is created within the selected customer's family; a
								// null family passes null as context.
								brft.SetBrowseContext(familleClient.HasValue ? familleClient.Value.ToString() : null);
							}
							else
							{
								brft = new ClientsModif();
							}
						}
						else
						{
							brft = new ClientsModif();
						}
						var cf = brft.CreateRecordWindow(_FenetreVente.GetForm());
						cf.Owner = _FenetreVente.GetForm();
						cf.ApresParentReactive += (sender, e) =>
						{
							IBrowseRecordFormTemplate bf = ((IBrowseRecordFormTemplateContainer)sender).GetContain();
							if (bf.GetIfRecordValidated())
							{
								ChangeClient(Convert.ToInt64(bf.GetActiveReference()));
							}
						};
						brft.LoadData("", false);
						return true;
					}
					break;
				case Keys.F4:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						if (_MetierDebit.IsMembre())
						{
							ClientsModif cm = new ClientsModif();
							var cf = cm.CreateRecordWindow(_FenetreVente.GetForm());
							cf.Owner = _FenetreVente.GetForm();
							cf.ApresParentReactive += (sender, e) =>
							{
								IBrowseRecordFormTemplate bf = ((IBrowseRecordFormTemplateContainer)sender).GetContain();
								// Unlike F3, the customer is changed even when the window was not
								// validated.
								ChangeClient(Convert.ToInt64(bf.GetActiveReference()));
							};
							long? noMembre = _MetierDebit.MetierCarteClient.GetCarteClientNoMembre();
							cm.LoadData(noMembre.HasValue ? noMembre.Value.ToString() : null, false);
							return true;
						}
					}
					break;
				case Keys.F5:
					// F5 works in any phase; with no member selected the reservation list is
					// opened with an empty card number.
					string carteClient = "";
					if (_MetierDebit.IsMembre())
					{
						carteClient = _MetierDebit.MetierCarteClient.GetCarteClientNoMembre().ToString();
					}
					ListeReservation lr = new ListeReservation(_MetierJourneeVente.GetEntVteNoMagasin().ToString()
						, carteClient, _MetierJourneeVente.GetEntVteDateVte());
					lr.ApresParentReactive += (sender, e) =>
					{
						ListeReservation lan = sender as ListeReservation;
						if (lan != null && lan.DialogResult == DialogResult.OK)
						{
							if (lan.Ret.Type == ListeReservation.TypeRetour.ShowMessageFidelite)
							{
								ShowMessage(lan.Ret.Value);
								return;
							}

							_AfficheListeReservation(lan);
						}
					};
					// Picking a reservation starts a background process whose completion handler
					// loads it.
					lr.OnSelect += ImportCommande;
					lr.ShowOwned(_FenetreVente.GetForm());
					return true;

				case Keys.F6:
					if (_PhaseDeVente == PhaseDeVente.Aucun || _PhaseDeVente == PhaseDeVente.Vente)
					{
						AideClientNF525 ac = new AideClientNF525(_MetierDebit, _PhaseDeVente);
						ac.ApresParentReactive += (sender, e) =>
						{
							if (((Form)sender).DialogResult == DialogResult.OK)
							{
								if ((((AideClientNF525)sender)).Ret != "" && _PhaseDeVente == PhaseDeVente.Vente)
								{
									_FenetreVente.ControlRecherche.Focus();
									// The result is cast to AideClient here although the window is
									// created as AideClientNF525.
									ChangeClient(Convert.ToInt64(((AideClient)sender).Ret));
								}
							}
						};
						ac.ShowOwned(_FenetreVente.GetForm());
						return true;
					}
					break;
				case Keys.F7:
					if (_PhaseDeVente == PhaseDeVente.Aucun || _PhaseDeVente == PhaseDeVente.Vente)
					{
						bool listMagasin = ParamVente.OptionVente.ListeDesMagasin;
						bool lignecmd = ParamVente.OptionVente.LigneCommande;
						bool lignedate = ParamVente.OptionVente.LigneDateCommande;
						bool ligneVTE = ParamVente.OptionVente.LigneVente;
						DateTime curdate = _MetierJourneeVente.GetEntVteDateVte();
						long? noMonnaies = _MetierJourneeVente.GetNoMonnaies();
						string sno_monnaie = noMonnaies.HasValue ? noMonnaies.Value.ToString() : null;
						AideArticle aa = new AideArticle(listMagasin, lignecmd, lignedate, ligneVTE, curdate, sno_monnaie, _MetierJourneeVente.GetEntVteNoMagasin().ToString());
						aa.ApresParentReactive += (sender, e) =>
						{
							if (((Form)sender).DialogResult == DialogResult.OK && _PhaseDeVente == PhaseDeVente.Vente)
							{
								// The article found is appended to the current search text instead
								// of replacing it.
								_FenetreVente.ValeurRecherche += ((AideArticle)sender).Ret.Trim();
								_FenetreVente.SelectAllRecherche();
							}
						};
						aa.ShowOwned(_FenetreVente.GetForm());
						return true;
					}
					break;
				case Keys.F8:
					// Till utilities, closing and bank deposit are only offered outside a sale.
					if (_PhaseDeVente == PhaseDeVente.Aucun)
					{
						UtilitaireCaisseNF525 uc = new UtilitaireCaisseNF525(_MetierJourneeVente);
						uc.ShowOwned(_FenetreVente.GetForm());
						return true;
					}
					break;
				// Statistics open in any phase for the current sale date, store and till.
				case Keys.F8 | Keys.Control:
					Statistiques.Utilitaires utilitaires = new Statistiques.Utilitaires();
					utilitaires.DataContextChange(_MetierJourneeVente.GetEntVteDateVte(), _MetierJourneeVente.GetEntVteNoMagasin().ToString(),
						_MetierJourneeVente.GetEntVteCaisse());
					utilitaires.ShowOwned(_FenetreVente.GetForm());
					return true;
				case Keys.F9:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						DebitEnAttente();
						return true;
					}
					break;
				case Keys.F9 | Keys.Control:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						_MetierDebit.AddGroupeEdit();
						return true;
					}
					break;
				case Keys.F10:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						// F10 is consumed during a sale without any action, so it does not reach
						// other handlers.
						return true;
					}
					break;
				case Keys.F11:
					if (_PhaseDeVente == PhaseDeVente.Vente)
					{
						AnnulationDebit(false);
						return true;
					}
					break;
				case Keys.F12:
					if (_PhaseDeVente == PhaseDeVente.Aucun)
					{
						ParameCaisse pc = new ParameCaisse();
						pc.DateDeb = _MetierJourneeVente.GetEntVteDateVte();
						pc.DateFin = _MetierJourneeVente.GetEntVteDateVte();
						List<string> noMagasins = new List<string>();
						noMagasins.Add(_MetierJourneeVente.GetEntVteNoMagasin().ToString());
						pc.ListMagasin = noMagasins;
						pc.CaisseDeb = _MetierJourneeVente.GetEntVteCaisse();
						pc.CaisseFin = _MetierJourneeVente.GetEntVteCaisse();
						pc.AllCaisse = false;
						// The closing covers only this store and this till for the current sale
						// date.
						VerifieEtCloture(_FenetreVente.GetForm(), pc, Traitement_TraitmentComplete);
						return true;
					}
					break;
				case Keys.F12 | Keys.Control:
					if (_PhaseDeVente == PhaseDeVente.Aucun)
					{
						FinJourneeNF525 fj = new FinJourneeNF525();
						fj.RemiseEnBanque(_FenetreVente.GetForm(), _MetierJourneeVente);
						return true;
					}
					break;
			}
			return false;
		}

		private void _SelectVendeur()
		{
			_FenetreVente.ListDetvte.Focus();
			_FenetreVente.ListDetvte.EditCase(_FenetreVente.ListDetvte.Selected, _FenetreVente.ListDetvte.Vendeur.PosIndex);
		}
	}
}

/*
 * Nested helper classes of OVentes that carry state for background Traitment jobs on the sales
 * screen: loading an article or a payment, finding the article for an internal card, gathering the
 * codes or sub-families a card controls, looking up a payment by type, and cancelling pending
 * debits. Most pair a work method taking (Traitment, ProgressStats), which reads through
 * SQLDirectReader, with a completion callback taking (Traitment, Exception, ref bool) that returns
 * at once when Error is non-null. Results pass from the work method to the callback either through
 * the helper's own fields or through Source.ContextReturnData, which the callback reads back as
 * Source.ContextReturnDatas. The callbacks then act on the OVentes instance held in a field, such
 * as its window, its current debit and its totals. EchappeTexteSql doubles single quotes so values
 * can be placed inside quoted SQL literals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

using AvForm;
using AvTextBox;
using AvSaisie;
using Browse;
using Clients;
using DesignProgress;
using Filters;
using GestionBase;
using GestionBase.ClassWrite;
using GestionBase.ClassWrite.StuctureTable;
using GestionVte;
using GestionVte.Lot;
using RepClient;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionBase.Utilitaire.MessageLog;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using TemplateRecord;
using Ventes.GestionVente;
using Ventes;

using LienSGBDM;

using AvSaisie.Lieur;


using evroBex;

using TAction = norteRo.QueVeuxTu.TAction;

namespace Ventes
{
	public partial class OVentes : IOVentes
	{
		/// <summary>
		/// Turns the value into a string, with null becoming empty through the ?? fallback, and
		/// doubles every single quote so it can sit inside '...' in SQL text; for example l'article
		/// becomes l''article.
		/// </summary>
		private static string EchappeTexteSql(object valeur)
		{
			return (Convert.ToString(valeur) ?? "").Replace("'", "''");
		}

		private sealed partial class AnnulationDebits
		{
			/// <summary>
			/// Walks the debit list stored in Parametres[3]. Each sale line is reloaded and skipped
			/// if it is no longer pending. Otherwise its details and payments are zeroed and
			/// quarantined, the line is flagged as cancelled, and its write instructions are sent
			/// to the replicator for that debit's shop. A rejected send throws and ends the loop,
			/// but debits already sent stay sent.
			/// </summary>
			internal void AnnuleDebitsEnAttente(Traitment Source, ProgressStats Stats)
			{
				// A single front-end context built from Source serves every reload in the loop.
				RepGestionBase.ContexteMetier contexte = new LienSGBDM.ContexteFrontEnd(Source);
				foreach (OVentes.InfoDebit debit in (List<OVentes.InfoDebit>)Parametres[3])
				{
					TLigVte.TInfoEntete entete = new TLigVte.TInfoEntete(debit.Date_Vte, debit.No_Magasin, debit.Caisse, debit.Code_Magasin, msgLogin.No_Profil);
					TLigVte.TOptionMaj options = new TLigVte.TOptionMaj(false, false,
						Parametre.CurrentUser.Params.Comportement.RbRemise,
						Parametre.CurrentUser.Params.Comportement.DateDActivation,
						Parametre.CurrentUser.Params.Comportement.TailleDecimal);
					// Reloading from the database rather than trusting the list means the
					// DebitEnAttente test below sees the line's current state.
					TLigVte ligVte = TLigVte.CreateOnLigVte(debit.No_LigVte, debit.No_Pays, entete, options, contexte);
					if (!ligVte.DebitEnAttente)
						continue;

					// Each detail is flagged with OpMaj.Modification and NoMAJ false so the write
					// carries it, then its quantity and total price are zeroed and it is put in
					// quarantine.
					foreach (TDetVte detVte in ligVte.DetVtes)
					{
						detVte.NoMAJ = false;
						detVte.MAJ = RepCommon.OpMaj.Modification;
						detVte.QT_Vte = 0;
						detVte.PVT = decimal.Zero;
						detVte.Quarantaine = RepCommon.TypeQuarantaine.EnQuarantaine;
					}
					foreach (TModReg modReg in ligVte.ModRegs)
					{
						modReg.Rg = decimal.Zero;
						modReg.ValeurDevise = decimal.Zero;
						modReg.Quarantaine = RepCommon.TypeQuarantaine.EnQuarantaine;
					}
					// "%nil%" is the same marker string that ChargeArticle tests for.
					ligVte.No_Carte = "%nil%";
					ligVte.DebitEnAttente = false;
					ligVte.Annulation = true;
					ligVte.NoMAj = false;
					ligVte.MAJ = RepCommon.OpMaj.Modification;

					// Instructions are built only after every change above, so one message carries
					// the whole cancelled line for this debit's shop.
					RepGestionBase.Replication.Instructions instructions = ligVte.InstructionWrite();
					RepClient.RepMessage reponse = LienSGBDM.SGBDM.SendToReplicateur(Source, instructions, new string[] { debit.No_Magasin });
					// Any answer code other than 250 becomes a RepException built from the reply.
					if ((int)reponse.AnswerCode != 250)
						throw new RepGestionBase.RepException(reponse);
				}
			}
		}

		/// <summary>
		/// Forwards a completion to CompleteEventHandler only when the job succeeded and a handler
		/// is set; otherwise ExceptionHandled is left as the caller passed it.
		/// </summary>
		private sealed class FinTraitement
		{
			public Traitment.TraitmentCompleteEventHandler CompleteEventHandler;

			internal void TraitementTermine(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error == null && CompleteEventHandler != null)
					CompleteEventHandler(Source, Error, ref ExceptionHandled);
			}
		}

		/// <summary>
		/// State for adding one article line. The action flags choose the pricing mode. pvs_p and
		/// pvs_a are filled by ChargeArticle in solde or promo mode. qte and pv are the quantity
		/// and unit price, where a negative pv keeps the tariff price. pTag may carry a search
		/// object that overrides code and amount.
		/// </summary>
		private sealed class AjoutArticle
		{
			public TAction action;
			public decimal pvs_p;
			public decimal pvs_a;
			public int qte;
			public decimal pv;
			public object pTag;
			public OVentes oVentes;

			/// <summary>
			/// Reads the context array as [0] article key or "%nil%", [1] second key, [2] code and
			/// [3] returned action, and returns [tarification, critmod, code, action]. Solde is
			/// tested before Promo, so when both flags are set the solde prices are used. With
			/// "%nil%", empty objects are returned and pvs_p and pvs_a keep their earlier values.
			/// </summary>
			internal void ChargeArticle(Traitment Source, ProgressStats Stats)
			{
				SQLDirectReader lecteur = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
				lecteur.ContextData = Source.ContextData;
				lecteur.RawTraitement += Reader =>
				{
					object[] donnees = Reader.ContextDatas;
					TarificationArticle tarification;
					LCritmod critmod;
					if ((string)donnees[0] != "%nil%")
					{
						tarification = TarificationArticle.CreateOnArticle((string)donnees[0], (string)donnees[1], oVentes.InfoVente.No_Magasin, oVentes.InfoVente.Date_Vte, Reader);
						critmod = LCritmod.CreateOnCritmod((string)donnees[0], oVentes.InfoVente.No_Pays, oVentes.InfoVente.Date_Vte, Reader);
						if ((action & TAction.Solde) == TAction.Solde)
						{
							pvs_p = tarification.PVS_P(Reader, false);
							pvs_a = tarification.PVS_A(Reader, false);
						}
						else if ((action & TAction.Promo) == TAction.Promo)
						{
							pvs_p = tarification.PVS_P(Reader, true);
							pvs_a = tarification.PVS_A(Reader, true);
						}
					}
					else
					{
						tarification = new TarificationArticle();
						critmod = new LCritmod();
					}
					Reader.ContextReturnData = new object[] { tarification, critmod, donnees[2], donnees[3] };
				};
				lecteur.Execute(Source, new object[0]);
				Source.ContextReturnData = lecteur.ContextReturnData;
			}

			/// <summary>
			/// Leaves a line already in solde or promo untouched. Otherwise it takes the first
			/// non-zero price; for example prioritaire 0 and secondaire 12.50 give PVS 12.50, and
			/// two zeros leave PVS as it was. Plain Solde and Promo give pvs_p priority, while
			/// combinations with Retour or Defectueux give pvs_a priority.
			/// </summary>
			private void AppliquePrixSolde(TDetVte detVte, decimal prioritaire, decimal secondaire)
			{
				if (detVte.IsSoldeOrPromo)
					return;
				if (prioritaire != decimal.Zero)
					detVte.PVS = prioritaire;
				else if (secondaire != decimal.Zero)
					detVte.PVS = secondaire;
			}

			/// <summary>
			/// Builds the new detail line from ChargeArticle's results in this order: tariff,
			/// gratuity or sale status, quantity, exact-action switch, pTag overrides, prepaid-card
			/// check, and finally adding the line and refreshing the screen.
			/// </summary>
			internal void ArticleCharge(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error != null)
					return;

				Browse.BrowseClassWrites liste = oVentes._FenetreVente.ListDetvte;
				TDetVte detVte = new TDetVte();
				object[] retour = Source.ContextReturnDatas;
				// The switch below uses this returned action, while the gratuity and pricing tests
				// use the action field, so the two can differ.
				TAction actionRetour = (TAction)retour[3];
				TarificationArticle tarification = (TarificationArticle)retour[0];
				LCritmod critmod = (LCritmod)retour[1];

				detVte.SetArticle(tarification);
				detVte.SetCritmod(critmod);
				detVte.No_LigVte = oVentes._DebitEncours.No_Interne;
				// Taxes come from the model's tax group when the critmod was read, and from the
				// sale's default taxes otherwise.
				LTaxes taxes = critmod.ReadOk() ? critmod.Modele.Groupe_Taxe.Taxes : oVentes.InfoVente.TaxeDefaut.Taxes;
				detVte.PV = tarification.PVA;
				detVte.Statut = RepCommon.StatutVte.Normal;
				detVte.Defectueux = false;

				// Both Gratuit and PrixNul must be set; Gratuit alone is handled by the switch
				// instead.
				TAction gratuitSansPrix = TAction.Gratuit | TAction.PrixNul;
				if ((action & gratuitSansPrix) == gratuitSansPrix)
				{
					detVte.Statut = RepCommon.StatutVte.Gratuit;
					detVte.PVS = decimal.Zero;
				}
				else if (tarification.StatutSolde != RepCommon.StatutVte.Normal)
				{
					detVte.PVS = tarification.PVS;
					detVte.EnSolde = tarification.EnSolde;
					detVte.PVSPLAN = tarification.PVS;
					detVte.Statut = tarification.StatutSolde;
				}

				detVte.SetVendeur(oVentes.InfoVente.Vendeur);
				detVte.QT_Vte = qte;
				detVte.TypeVente = RepCommon.TTypeVente.Vente;
				detVte.Code = (string)retour[2];
				detVte.No_LigVte = oVentes._DebitEncours.No_Interne;
				detVte.GroupeEdit = oVentes._DebitEncours.GroupeEdit;
				detVte.SetTaxes(taxes);
				// Only a pv of zero or more replaces the tariff price, and only then is PVT set,
				// for example pv 5 and qte 3 give PVT 15. A negative pv, such as -1, keeps PVA.
				if (pv >= decimal.Zero)
				{
					detVte.PV = pv;
					detVte.PVT = pv * qte;
				}

				liste.SelectReference = detVte;
				bool saisieEnCours = false;
				liste.ActiveFocus = false;

				// Only these exact flag combinations match; any other value leaves the defaults
				// set above. Return and defective cases force quantity -1. saisieEnCours marks the
				// cases that leave the line open for input, which makes the end of the method call
				// _AddTotal rather than _AddAfficheur; the Points cases set it while keeping list
				// focus off.
				switch (actionRetour)
				{
					case TAction.Defectueux | TAction.Solde:
						AppliquePrixSolde(detVte, pvs_a, pvs_p);
						detVte.QT_Vte = -1;
						detVte.Statut = RepCommon.StatutVte.Solde;
						detVte.Defectueux = true;
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						break;
					case TAction.Retour | TAction.Solde:
						AppliquePrixSolde(detVte, pvs_a, pvs_p);
						detVte.QT_Vte = -1;
						detVte.Statut = RepCommon.StatutVte.Solde;
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						break;
					case TAction.Gratuit | TAction.Defectueux:
						detVte.QT_Vte = -1;
						detVte.Statut = RepCommon.StatutVte.Gratuit;
						detVte.Defectueux = true;
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						break;
					case TAction.Gratuit | TAction.Retour:
						detVte.QT_Vte = -1;
						detVte.Statut = RepCommon.StatutVte.Gratuit;
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						break;
					case TAction.Points | TAction.Retour:
						detVte.QT_Vte = -1;
						detVte.VenteEnPoint = true;
						liste.ActiveFocus = false;
						saisieEnCours = true;
						break;
					case TAction.Defectueux | TAction.Promo:
						AppliquePrixSolde(detVte, pvs_a, pvs_p);
						detVte.QT_Vte = -1;
						detVte.Statut = RepCommon.StatutVte.Promo;
						detVte.Defectueux = true;
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						break;
					case TAction.Retour | TAction.Promo:
						AppliquePrixSolde(detVte, pvs_a, pvs_p);
						detVte.QT_Vte = -1;
						detVte.Statut = RepCommon.StatutVte.Promo;
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						break;
					case TAction.Retour:
						detVte.QT_Vte = -1;
						break;
					case TAction.Defectueux:
						detVte.QT_Vte = -1;
						detVte.Defectueux = true;
						break;
					case TAction.Solde:
						AppliquePrixSolde(detVte, pvs_p, pvs_a);
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						detVte.Statut = RepCommon.StatutVte.Solde;
						break;
					case TAction.Gratuit:
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						detVte.Statut = RepCommon.StatutVte.Gratuit;
						break;
					case TAction.Points:
						liste.ActiveFocus = false;
						saisieEnCours = true;
						detVte.VenteEnPoint = true;
						break;
					case TAction.Promo:
						AppliquePrixSolde(detVte, pvs_p, pvs_a);
						liste.ColSelect = oVentes._FenetreVente.RemSolde.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						detVte.Statut = RepCommon.StatutVte.Promo;
						break;
					case TAction.Quantite:
						liste.ColSelect = oVentes._FenetreVente.Qte.PosIndex;
						liste.ActiveFocus = true;
						saisieEnCours = true;
						break;
				}

				// Called for every line, before the card check can stop the addition.
				MessageDefectueux.Appel(detVte, (System.Windows.Forms.Form)oVentes._FenetreVente.GetForm());

				string code = "";
				string noCpCarte = "";
				string noMembre = "";
				string noCpParam = "";
				// A RechercheCodeMontant forces quantity 1, takes the absolute amount as unit
				// price and keeps the signed amount as total, so Montant -20 gives PV 20 and PVT
				// -20. A RechercheCode forces quantity 1 but keeps the prices.
				if (pTag is OVentes.RechercheCodeMontant)
				{
					OVentes.RechercheCodeMontant rechercheMontant = (OVentes.RechercheCodeMontant)pTag;
					code = rechercheMontant.RCode;
					detVte.PV = Math.Abs(rechercheMontant.Montant);
					detVte.QT_Vte = 1;
					detVte.PVT = rechercheMontant.Montant;
					noCpCarte = rechercheMontant.No_CP_Carte;
					noMembre = rechercheMontant.No_Membre;
					noCpParam = rechercheMontant.No_CP_Param.ToString();
				}
				else if (pTag is evroBex.RechercheCode)
				{
					evroBex.RechercheCode recherche = (evroBex.RechercheCode)pTag;
					code = recherche.RCode;
					detVte.QT_Vte = 1;
					noCpParam = recherche.No_CP_Param.ToString();
				}

				// When the search gave no member, the member attached to the sale is used if it
				// was read.
				if (noMembre == "" && oVentes.InfoVente.Membre != null && oVentes.InfoVente.Membre.ReadOk())
					noMembre = oVentes.InfoVente.Membre.No_Interne;

				bool dejaTraite = false;
				torbeZo.OptionCP optionCP;
				// When _CartePrePayee.Identif accepts the line and dejaTraite is still false, the
				// line is not added; an Alt+A keystroke is sent instead and the method ends.
				if (oVentes._CartePrePayee.Identif(detVte, ref dejaTraite, out optionCP, (System.Windows.Forms.Form)oVentes._FenetreVente.GetForm(), oVentes.InfoVente.Date_Vte, noMembre, code, noCpCarte, noCpParam, detVte.PVT) && !dejaTraite)
				{
					SendKeys.Send("%a");
					return;
				}

				oVentes._DebitEncours.DetVtes.Add(detVte);
				// A line with a zero unit price sends focus to the search control, then selects
				// the new line on the PVU column so a price can be typed.
				if (detVte.PV == decimal.Zero)
				{
					((System.Windows.Forms.Control)oVentes._FenetreVente.ControlRecherche).Focus();
					oVentes._FenetreVente.ListDetvte.ActiveFocus = true;
					oVentes._FenetreVente.ListDetvte.SelectReference = detVte;
					oVentes._FenetreVente.ListDetvte.ColSelect = oVentes._FenetreVente.PVU.PosIndex;
				}
				// Promotions are checked and card values computed before the debit is redisplayed,
				// so the display and the totals include the new line.
				oVentes._Promo.ValidePromo();
				oVentes._CalCulCarte();
				oVentes.AfficheDebit(oVentes._DebitEncours);
				if (saisieEnCours)
					oVentes._AddTotal();
				else
					oVentes._AddAfficheur(detVte);
			}
		}

		/// <summary>
		/// ChargeReglement loads the TReglement for No_Reglement at the sale date into the
		/// Reglement field. ReglementCharge asks _AutoriseReglement, which can fill message. A
		/// refusal returns focus to the search control; otherwise the payment is processed with
		/// that message, amount and percentage.
		/// </summary>
		private sealed class ChargementReglement
		{
			public TReglement Reglement;
			public string No_Reglement;
			public decimal Montant;
			public decimal Pourcentage;
			public OVentes oVentes;

			internal void ChargeReglement(Traitment Source, ProgressStats Stats)
			{
				SQLDirectReader lecteur = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
				lecteur.RawTraitement += Reader =>
				{
					Reglement = TReglement.CreateOnReglement(No_Reglement, oVentes.InfoVente.Date_Vte, Reader);
				};
				lecteur.Execute(Source, new object[0]);
			}

			internal void ReglementCharge(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error != null)
					return;

				string message = "";
				if (!oVentes._AutoriseReglement(Reglement, ref message, Montant, Pourcentage))
				{
					((System.Windows.Forms.Control)oVentes._FenetreVente.ControlRecherche).Focus();
					return;
				}
				oVentes._TraitementReglement(Reglement, message, Montant, Pourcentage);
			}
		}

		private sealed class ArticleCarteInterne
		{
			public string no_critmod;
			public OVentes.CarteInterneContexte carte;

			/// <summary>
			/// Lists the sizes of no_critmod in the sale's shop whose code has type 0, ordered by
			/// size order. The first row is the default, and a row whose pva equals the card value
			/// replaces it and stops the read. For example, with rows at 10, 20 and 50, a card of
			/// 20 picks the second row and a card of 30 keeps the first. No rows returns two empty
			/// strings.
			/// </summary>
			internal void RechercheArticle(Traitment Source, ProgressStats Stats)
			{
				System.Text.StringBuilder requete = new System.Text.StringBuilder();
				requete.Append("SELECT ");
				requete.Append("a.no_libtaille, a.pva, MAX(c.code) ");
				requete.Append("FROM article AS a ");
				requete.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
				requete.Append("LEFT JOIN critcode AS cc ON(cc.no_libtaille = a.no_libtaille AND cc.no_critmod = a.no_critmod) ");
				requete.Append("LEFT JOIN code AS c ON(cc.no_code = c.no_code) ");
				// The shop and critmod are escaped because they are inlined into the query text.
				requete.AppendFormat("WHERE a.no_magasin = '{0}' AND a.no_critmod = '{1}' AND c.type = 0 ", EchappeTexteSql(carte.oVentes.InfoVente.No_Magasin), EchappeTexteSql(no_critmod));
				requete.Append("GROUP BY a.no_libtaille, a.pva, lt.ordre ");
				requete.Append("ORDER BY lt.ordre ");

				SQLDirectReader lecteur = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions, requete.ToString());
				lecteur.DatasTraitment += (Reader, SqlDataResult) =>
				{
					string noLibtaille = "";
					string code = "";
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						if (noLibtaille == "")
						{
							noLibtaille = SqlDataResult.DataReader.GetString(0);
							code = SqlDataResult.DataReader.GetString(2);
						}
						if (SqlDataResult.DataReader.GetDecimal(1) == carte.CarteInterne.Valeur)
						{
							noLibtaille = SqlDataResult.DataReader.GetString(0);
							code = SqlDataResult.DataReader.GetString(2);
							break;
						}
					}
					Reader.ContextReturnData = new object[] { noLibtaille, code };
				};
				lecteur.Execute(Source, new object[0]);
				Source.ContextReturnData = lecteur.ContextReturnData;
			}

			/// <summary>
			/// Does nothing when no size was found. Otherwise it builds an amount search from the
			/// internal card and adds one article with the CarteInterne action and -1 as price.
			/// Convert.ToInt64 throws if no_critmod or No_CP_Param is not numeric.
			/// </summary>
			internal void ArticleTrouve(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error != null)
					return;

				string noLibtaille = (string)Source.ContextReturnDatas[0];
				string code = (string)Source.ContextReturnDatas[1];
				if (noLibtaille == "")
					return;

				OVentes.RechercheCodeMontant recherche = new OVentes.RechercheCodeMontant();
				recherche.Montant = carte.CarteInterne.Valeur;
				recherche.No_CritMod = Convert.ToInt64(no_critmod);
				recherche.RCode = carte.CarteInterne.Code;
				recherche.No_CP_Carte = carte.CarteInterne.No_CP_Carte;
				recherche.No_Membre = carte.CarteInterne.No_Membre;
				recherche.No_CP_Param = Convert.ToInt64(carte.CarteInterne.No_CP_Param);
				carte.oVentes.AddArticle(no_critmod, noLibtaille, code, TAction.CarteInterne, 1, decimal.MinusOne, recherche, 1, RepCommon.TypeQuarantaine.Aucune);
			}
		}

		private sealed class CarteInterneContexte
		{
			public norteRo.QueVeuxTu.RetourCarteInterne CarteInterne;
			public OVentes oVentes;
		}

		/// <summary>
		/// ChargeCodes runs on a single connection. It first fills listecode from querie, stripping
		/// leading zeros and spaces so "000123 " becomes "123". It goes further only for a fidelity
		/// card with a per-article advantage. It then maps codes to selector positions and finally
		/// to per-card amounts in listSA, where a later row for a code overwrites an earlier one,
		/// so amounts override selector entries.
		/// </summary>
		private sealed class ControleCarteCodes
		{
			public string querie;
			public List<string> listecode;
			public LCarte Carte;
			public Dictionary<string, OVentes.TypeSA> listSA;
			public string no_magasin;
			public OVentes.ListeCritContexte listeCritContexte;

			internal void ChargeCodes(Traitment Source, ProgressStats Stats)
			{
				SQLDirectReader lecteur = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
				lecteur.RawTraitement += Reader =>
				{
					SQLDirectReader lecteurCodes = new SQLDirectReader(Reader.SQLConnection, querie);
					lecteurCodes.DatasTraitment += (iReader, SqlDataResult) =>
					{
						while (SqlDataResult.DataReader.Read())
						{
							iReader.CancelCheck();
							listecode.Add(SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim());
						}
					};
					lecteurCodes.Execute(Reader, new object[0]);

					if (Carte.TypeCarte.OptionCarte.ActionCarte != torbeZo.TypeCarte.Fidelite
						|| ((torbeZo.TFidelite)Carte.TypeCarte.OptionCarte).Avantage != torbeZo.Avantage.ParArticle)
						return;

					if (Carte.TypeCarte.Selecteurs.Count != 0)
					{
						ExtractionWindow.FrontEndFilterComponent filtre = new ExtractionWindow.FrontEndFilterComponent();
						// {0} takes the critmod list, {1} becomes a literal second column holding
						// the selector index, and {2} becomes the filter condition; the call below
						// primes the filter with index 0 and an empty condition.
						string modele = "SELECT co.code, {1} FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE cc.no_critmod IN ({0}) AND {2}";
						filtre.FilterQuery(string.Format(modele, listeCritContexte.listeCrit, 0, ""));

						string requete = "";
						int index = 0;
						foreach (TSelecteur selecteur in Carte.TypeCarte.Selecteurs)
						{
							if (selecteur.Type != RepCommon.TypeSelecteur.Aucun)
							{
								filtre.XMLFilter = selecteur.ParamSelecteur;
								string condition = filtre.SQLFilter;
								if (condition != "")
								{
									if (requete != "")
										requete += " UNION ";
									requete += string.Format(modele, listeCritContexte.listeCrit, index, condition);
								}
							}
							// The index advances even for skipped selectors, so each type value
							// matches the selector's position in Selecteurs.
							index++;
						}

						if (requete != "")
						{
							SQLDirectReader lecteurSelecteurs = new SQLDirectReader(Reader.SQLConnection, requete);
							lecteurSelecteurs.DatasTraitment += (iReader, SqlDataResult) =>
							{
								while (SqlDataResult.DataReader.Read())
								{
									iReader.CancelCheck();
									OVentes.TypeSA typeSA = new OVentes.TypeSA();
									typeSA.type = SqlDataResult.DataReader.GetInt32(1);
									string code = SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim();
									listSA[code] = typeSA;
								}
							};
							lecteurSelecteurs.Execute(Reader, new object[0]);
						}
					}

					// Null and zero amounts are skipped; stored entries get type -1 with the
					// amount in Donnee.
					string requeteMontants = string.Format("SELECT co.code, ct.montant FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) LEFT JOIN article AS a ON(cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) LEFT JOIN critmodtypecarte AS ct ON(a.no_article = ct.no_article) WHERE cc.no_critmod IN ({0}) AND a.no_magasin = '{1}' AND no_typecarte = '{2}'",
						listeCritContexte.listeCrit, EchappeTexteSql(no_magasin), EchappeTexteSql(Carte.TypeCarte.No_Interne));
					SQLDirectReader lecteurMontants = new SQLDirectReader(Reader.SQLConnection, requeteMontants);
					lecteurMontants.DatasTraitment += (iReader, SqlDataResult) =>
					{
						while (SqlDataResult.DataReader.Read())
						{
							iReader.CancelCheck();
							if (SqlDataResult.DataReader.IsDBNull(1))
								continue;
							OVentes.TypeSA typeSA = new OVentes.TypeSA();
							typeSA.type = -1;
							typeSA.Donnee = SqlDataResult.DataReader.GetDecimal(1);
							if (typeSA.Donnee == decimal.Zero)
								continue;
							string code = SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim();
							listSA[code] = typeSA;
						}
					};
					lecteurMontants.Execute(Reader, new object[0]);
				};
				lecteur.Execute(Source, new object[0]);
				Source.ContextReturnData = lecteur.ContextReturnData;
			}

			/// <summary>
			/// Hands over the codes and the SA map with no sub-family list, then refreshes the HTML
			/// information.
			/// </summary>
			internal void CodesCharges(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error != null)
					return;

				listeCritContexte.oVentes._ListeControleCarte(listecode, null, listSA);
				listeCritContexte.oVentes.InformationHtml();
			}
		}

		private sealed class ListeCritContexte
		{
			/// <summary>
			/// Placed as-is inside IN (...), so it must already be SQL list text.
			/// </summary>
			public string listeCrit;
			public OVentes oVentes;
		}

		private sealed class ControleCarteSousFamilles
		{
			public string querie;
			public List<string> listeSFam;
			public OVentes.ListeCritContexte listeCritContexte;

			/// <summary>
			/// The list is recreated each time the data handler runs, with codes trimmed of leading
			/// zeros and spaces; if the handler never runs, listeSFam keeps whatever it held
			/// before.
			/// </summary>
			internal void ChargeSousFamilles(Traitment Source, ProgressStats Stats)
			{
				SQLDirectReader lecteur = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions, querie);
				lecteur.ContextData = Source.ContextData;
				lecteur.DatasTraitment += (iReader, SqlDataResult) =>
				{
					listeSFam = new List<string>();
					while (SqlDataResult.DataReader.Read())
					{
						iReader.CancelCheck();
						listeSFam.Add(SqlDataResult.DataReader.GetString(0).TrimStart('0').Trim());
					}
				};
				lecteur.Execute(Source, new object[0]);
			}

			internal void SousFamillesChargees(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error != null)
					return;

				// Only the sub-family list is passed; codes and the SA map are null.
				listeCritContexte.oVentes._ListeControleCarte(null, listeSFam, null);
				listeCritContexte.oVentes.InformationHtml();
			}
		}

		private sealed partial class ReglementParType
		{
			public string CodeReg;
			public string no_reglement;
			public decimal montant;
			public decimal Pourcentage;
			public OVentes oVentes;

			/// <summary>
			/// Selects the no_reglement rows whose type_reg equals the escaped CodeReg and hands
			/// the result to um.
			/// </summary>
			internal void RechercheReglement(Traitment Source, ProgressStats Stats)
			{
				SQLDirectReader lecteur = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions, string.Format("SELECT no_reglement FROM reglement WHERE type_reg = '{0}'", EchappeTexteSql(CodeReg)));
				lecteur.DatasTraitment += um;
				lecteur.Execute(Source, new object[0]);
			}
		}
	}
}

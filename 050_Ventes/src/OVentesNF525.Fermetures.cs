/*
 * Handles two sale-desk jobs: it copies the open quantities of customer orders into the current
 * debit, and it checks for pending debits before a closure request can go on. bi.ValiderCommandes
 * runs as a completion handler. It reads its owner, its orders and its key-to-code table from
 * fields that must be set first. ChargementDebitsAttente.Charger fills the counters and the list
 * that Terminer later reads to choose a message, or to ask for rights and pass the pending lines
 * on. AnnulationDebitsAttente zeroes and quarantines each line that is still pending, then sends
 * it to the replicator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RepCommon;
using TemplateObjet;
using GestionVte;
using GestionVteBis;
using norteRo;
using RepMetier;
using Clients;
using Ventes;
using Listes;
using IOLicence;
using AvForm;
using AvSaisie.Lieur;
using norroZo;
using DesignProgress;
using ExtractionWindow;
using RepClient;
using RepGestionSQL;
using GestionBase;
using sydaZo;
using sydaZo.GestionCdes;
using GestionBase.ClassWrite;
using LoadResources;
using LienSGBDM;
using RepGestionBase;
using RepGestionBase.Replication;

namespace Ventes
{
	/// <summary>
	/// Interface permettant d'acceder aux méthodes de ventes liées aux  pggm de caisse
	/// </summary>
	public partial class OVentesNF525 : IOVentesNF525
	{
		private sealed partial class bi
		{
			/// <summary>
			/// Owning sale object; it supplies the journey, the debit, the window and the article
			/// methods.
			/// </summary>
			internal OVentesNF525 pw;
			internal CommandeClient[] ccs;
			/// <summary>
			/// Maps "product-size" keys to the code passed to AddArticle.
			/// </summary>
			internal Dictionary<string, string> dic;

			/// <summary>
			/// Completion handler: nothing happens when Error is set, and ExceptionHandled is never
			/// changed.
			/// </summary>
			internal void ValiderCommandes(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error == null)
				{
					if (ccs == null)
					{
						return;
					}
					string NoClient;
					foreach (CommandeClient cde in ccs)
					{
						// An order counts as expired when a cancel date is set and falls before
						// the sale date (for example, cancelled on the 10th with a sale on the
						// 12th). The user must confirm it, with No as the default button.
						if (!(cde.Date_Annulation == DateTime.MinValue || cde.Date_Annulation >= pw._MetierJourneeVente.GetEntVteDateVte()) && MessageBox.Show(pw._FenetreVente.GetForm(), LoadPack.StringFormat("La {0} : {1} n'est plus valide.\nVoulez vous quand même l'accepter?", EnumDescription.ReturnDescription(cde.CdeClient).ToLower(), cde.CodeCdeFormated), LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No)
						{
							continue;
						}
						// The order number is registered on the debit even if none of its details
						// end up added.
						pw._MetierDebit.AddCdeClis(Convert.ToInt64(cde.NoCde));
						foreach (LigneCommandeClient lcc in cde)
						{
							foreach (DetailLigneCommandeClient dlcc in lcc)
							{
								// Only details with a positive remaining quantity are added, at
								// that quantity and at the unit price incl. tax.
								if (dlcc.Qte_restante > 0L)
								{
									// The key is "product-size", for example "120-3". A pair with no code
									// in dic (none found by the query) is skipped.
									string cleProduitTaille = $"{lcc.Produit.NoCritmod}-{dlcc.Taille.NoLibTaille}";
									string code;
									if (!dic.TryGetValue(cleProduitTaille, out code))
										continue;
									pw.AddArticle(Convert.ToInt64(lcc.Produit.NoCritmod), Convert.ToInt64(dlcc.Taille.NoLibTaille), code, norteRo.QueVeuxTu.TAction.Rabbit, dlcc.Qte_restante, dlcc.Pvuttc, null, 0, TypeQuarantaine.Aucune);
								}
							}
						}
					}
					// The client comes from the first order in the array, whether or not that
					// order was accepted.
					NoClient = ccs[0].Client.NoMembre;
					// The client is switched only when the debit has no member yet and the number
					// is not empty.
					if (!pw._MetierDebit.IsMembre() && NoClient != "")
					{
						pw.ChangeClient(Convert.ToInt64(NoClient));
					}
					// Focus goes back to the search control before the debit is redrawn.
					pw._FenetreVente.ControlRecherche.Focus();
					pw.AfficheDebit();
				}
			}
		}

		private sealed class ChargementDebitsAttente
		{
			/// <summary>
			/// controle is the unfiltered count and count the filtered one; listdebitAttente must
			/// exist before Charger adds to it.
			/// </summary>
			public RepCommon.ParameCaisse ParameCaisse;
			public long controle;
			public long count;
			public List<InfoDebit> listdebitAttente;
			public Control Control;
			public Traitment.TraitmentCompleteEventHandler CompleteEventHandler;

			/// <summary>
			/// Doubles single quotes so a value can sit inside a quoted SQL literal.
			/// </summary>
			private static string EchapperSQL(object valeur)
			{
				return Convert.ToString(valeur).Replace("'", "''");
			}

			internal void Charger(Traitment Source, ProgressStats Stats)
			{
				string Magasins = "";
				// Without the all-desks option, sales are limited to the inclusive desk range.
				if (!ParameCaisse.AllCaisse)
				{
					Magasins = " AND e.caisse >= '" + EchapperSQL(ParameCaisse.CaisseDeb) + "' AND e.caisse <= '" + EchapperSQL(ParameCaisse.CaisseFin) + "'";
				}
				// Counts sale headers in the date range and the listed shops.
				string Sql = $"SELECT count(*) FROM entvte AS e WHERE e.date_vte >= '{StringSQL.FormatSQLDate(ParameCaisse.DateDeb)}' AND e.date_vte <= '{StringSQL.FormatSQLDate(ParameCaisse.DateFin)}'{Magasins} AND e.no_magasin IN ({StringSQL.GenerationIN(ParameCaisse.ListMagasin)})";
				SQLDirectReader sqldirectreader = new SQLDirectReader(SGBDM.ListeConnexions, Sql);
				sqldirectreader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						controle = SqlDataResult.DataReader.GetInt64(0);
					}
				};
				sqldirectreader.Execute(Source);
				// The front-end filter adds a clause to the same query, so the second count shows
				// what the user may see. For example, controle 50 and count 42 means rows are
				// hidden.
				FrontEndFilterComponent frontEndFilterComponent = new FrontEndFilterComponent();
				frontEndFilterComponent.FilterQuery(Sql);
				string sQLFilter = frontEndFilterComponent.SQLFilter;
				if (sQLFilter != "")
				{
					Sql = Sql + " AND " + sQLFilter;
				}
				sqldirectreader = new SQLDirectReader(SGBDM.ListeConnexions, Sql);
				sqldirectreader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						count = SqlDataResult.DataReader.GetInt64(0);
					}
				};
				sqldirectreader.Execute(Source);
				// Pending lines are loaded only when the filter hides nothing, so no hidden line
				// can be cancelled.
				if (count > 0 && controle == count)
				{
					// Selects the lines whose flag has bit 1 set, with their header and shop data.
					Sql = $"SELECT l.no_ligvte, e.caisse, e.no_magasin, e.date_vte, m.code_magasin, m.no_pays FROM ligvte AS l LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) WHERE e.date_vte >= '{StringSQL.FormatSQLDate(ParameCaisse.DateDeb)}' AND e.date_vte <= '{StringSQL.FormatSQLDate(ParameCaisse.DateFin)}'{Magasins} AND e.no_magasin IN ({StringSQL.GenerationIN(ParameCaisse.ListMagasin)}) AND l.flag & {1} = {1}";
					sqldirectreader = new SQLDirectReader(SGBDM.ListeConnexions, Sql);
					sqldirectreader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
					{
						while (SqlDataResult.DataReader.Read())
						{
							Reader.CancelCheck();
							InfoDebit infoDebit = new InfoDebit();
							// Column order must match the SELECT: line, desk, shop number, date,
							// shop code, country.
							infoDebit.No_LigVte = SqlDataResult.DataReader.GetString(0);
							infoDebit.Caisse = SqlDataResult.DataReader.GetInt32(1);
							infoDebit.No_Magasin = SqlDataResult.DataReader.GetString(2);
							infoDebit.Date_Vte = SqlDataResult.DataReader.GetDateTime(3);
							infoDebit.Code_Magasin = SqlDataResult.DataReader.GetInt32(4);
							infoDebit.No_Pays = SqlDataResult.DataReader.GetString(5);
							listdebitAttente.Add(infoDebit);
						}
					};
					sqldirectreader.Execute(Source);
				}
			}

			/// <summary>
			/// Checks run in order: no data, then hidden rows, then pending lines, and otherwise
			/// the caller's handler.
			/// </summary>
			internal void Terminer(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				if (Error == null)
				{
					if (count == 0)
					{
						MessageBox.Show(Control.FindForm(), LoadPack.Translate("Aucune donnée de disponible!"), LoadPack.Translate("Aucune donnée"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					else if (controle != count)
					{
						MessageBox.Show(Control.FindForm(), LoadPack.Translate("Droit utilisateur insuffisant!"), LoadPack.Translate("Aucune donnée"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					else if (listdebitAttente.Count > 0)
					{
						// Any answer other than No goes on to the rights check.
						if (MessageBox.Show(Control.FindForm(), LoadPack.Translate("Votre demande ne peut aboutir tant que des débits sont en attente de clôture. Voulez-vous les annuler et continuer"), LoadPack.Translate("Débit non clôturé"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) != DialogResult.No)
						{
							// Login message built from the current desk token, the shop of the
							// current service and the current time.
							RepGestionBase.Utilitaire.MessageLog.MsgLogin msg = new RepGestionBase.Utilitaire.MessageLog.MsgLogin();
							msg.Caisse = SGBDM.Replicateur.CurrentToken.CodeCaisse;
							msg.CodeMagasin = SGBDM.Magasins.GetByNo(SGBDM.Replicateur.CurrentService.NoMagasin).CodeMagasin;
							msg.Date = DateTime.Now;
							msg.Nofication = true;
							CSTRights droit = CSTRights.AnnulationDebitAttente;
							CSTRights droit2 = CSTRights.AnnulationDebitAttenteV;
							// Asks for either of the two cancel rights. The list is the fourth
							// extra argument here, the position Annuler reads from Parametres[3].
							AvControl.VBVerrou.Autorisation(droit, droit2, Control.FindForm(), msg, new TemplateDelegateP<object>(_ApresValisationAnnulation), ParameCaisse, Control, CompleteEventHandler, listdebitAttente, msg);
						}
					}
					else
					{
						// With no pending debit, control passes to the completion handler given by
						// the caller.
						CompleteEventHandler?.Invoke(Source, Error, ref ExceptionHandled);
					}
				}
			}
		}

		private sealed class AnnulationDebitsAttente
		{
			public object[] Parametres;
			public RepGestionBase.Utilitaire.MessageLog.MsgLogin msgLogin;

			internal void Annuler(Traitment Source, ProgressStats Stats)
			{
				ContexteMetier contexteMetier = new ContexteFrontEnd(Source);
				foreach (InfoDebit info in (List<InfoDebit>)Parametres[3])
				{
					// Rebuilds the line from its header data and the login profile. Lines that are
					// no longer pending are left untouched.
					TLigVte lv = TLigVte.CreateOnLigVte(info.No_LigVte, info.No_Pays, new TLigVte.TInfoEntete(info.Date_Vte, info.No_Magasin, info.Caisse, info.Code_Magasin, msgLogin.No_Profil), new TLigVte.TOptionMaj(false, false, Parametre.CurrentUser.Params.Comportement.RbRemise, Parametre.CurrentUser.Params.Comportement.DateDActivation, Parametre.CurrentUser.Params.Comportement.TailleDecimal), contexteMetier);
					if (lv.DebitEnAttente)
					{
						// Each detail and payment is zeroed and quarantined so the cancelled line
						// carries no amount.
						foreach (TDetVte DetVte in lv.DetVtes)
						{
							DetVte.NoMAJ = false;
							DetVte.MAJ = OpMaj.e;
							DetVte.QT_Vte = 0;
							DetVte.PVT = decimal.Zero;
							DetVte.Quarantaine = TypeQuarantaine.EnQuarantaine;
						}
						foreach (TModReg ModReg in lv.ModRegs)
						{
							ModReg.Rg = decimal.Zero;
							ModReg.ValeurDevise = decimal.Zero;
							ModReg.Quarantaine = TypeQuarantaine.EnQuarantaine;
						}
						// The card number is replaced by the marker string.
						lv.No_Carte = "%nil%";

						// The line leaves the pending state and is marked as a cancellation before
						// it is written.
						lv.DebitEnAttente = false;

						lv.Annulation = true;
						lv.NoMAj = false;
						lv.MAJ = OpMaj.e;

						// Each line is sent to the replicator of its own shop. A non-Ok answer
						// throws and stops the loop, while lines already sent stay sent.
						Instructions instruction = lv.InstructionWrite();
						RepMessage reponse = SGBDM.SendToReplicateur(Source, instruction, info.No_Magasin);
						if (reponse.AnswerCode != RepMessage.AnswerStatus.Ok)
						{
							throw new RepGestionBase.RepException(reponse);
						}
					}
				}
			}
		}
	}
}

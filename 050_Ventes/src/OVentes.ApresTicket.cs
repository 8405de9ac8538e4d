/*
 * Finishes a sale after its ticket is created. TraitmentFt_TraitmentProc runs a SQLDirectReader
 * whose RawTraitement handler, MyReader_RawTraitement, does the database work: it may add an
 * automatic end-of-ticket voucher and gift-point detail lines to the sale line, writes the whole
 * sale through the replicator, reads back the ticket number assigned centrally, and queues the
 * cash change for the customer display. Both methods share the sale line, gift dictionary and
 * seller through the context at indexes 0, 1 and 2. The handler's return data is passed back on
 * Source. Once the write has succeeded, the Fidelisa loyalty API is called for the card when
 * Fidelisa is enabled, and each successful call is recorded on the sale's fidelite column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using AvTextBox;

using LienSGBDM;
using TemplateObjet;
using TemplateRecord;
using MelnoBex;
using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Replication;

using LoadResources;
using GestionBase.ClassWrite;

using RepCommon;
using RepClient;
using RepMetier;

using AvSaisie;
using DesignProgress;
using AvSaisie.Lieur;

using GestionVte;
using GestionBase.ClassWrite.StuctureTable;
using LectureCodeBarres;
using logger;
using torbeZo;
using quaveZa;
using ImpressionDirect.Afficheur;
using Utilitaire = norroZo.Utilitaire;

namespace Ventes
{   //===================================================================================
    //                        TOVentes
    //===================================================================================

    public partial class OVentes : IOVentes
    {
        //debit_ft
        #region Code à executer après la création du tiket

        //------------------------------------------
        //Code à exécuter après la création du tikect
        //------------------------------------------
        void TraitmentFt_TraitmentProc(Traitment Source, ProgressStats Stats)
        {
            // MyReader_RawTraitement reads the sale line, the gift map and the seller from
            // Reader.ContextDatas at indexes 0, 1 and 2, so Source's context must be copied onto
            // the reader before Execute runs the handler.
            var MyReader = new SQLDirectReader(SGBDM.ListeConnexions);
            MyReader.ContextData = Source.ContextData;
            MyReader.RawTraitement += MyReader_RawTraitement;
            MyReader.Execute(Source);

            // This passes back whatever the handler stored, for example the one-element array of
            // cp_carte numbers that is set when the sale was new, so the caller can read it from
            // Source.
            Source.ContextReturnData = MyReader.ContextReturnData;

            // The sale line is read here after Execute, so it already carries the N_Debit and
            // no-returns set by the handler; the message below uses that N_Debit.
            var ligvte = (TLigVte)Source.ContextDatas[0];

            // Loyalty calls run only after a successful write, and only for a card that has been
            // read, a user whose parameters select Fidelisa, and a debit that is not pending.
            if (ligvte.Carte != null && ligvte.Carte.ReadOk() && Utilitaire.FidelisaApi.IsFidelisa(Parametre.CurrentUser.Params) && !ligvte.DebitEnAttente)
            {
                // The three blocks below share one context and one api object. Each block creates
                // the api only if an earlier block has not already done so.
                ContexteMetier ct = new ContexteFrontEnd(Source);
                Utilitaire.FidelisaApi api = null;
                //point cadeaux
                if (Parametre.CurrentUser.Params.GetBool("FidelisaCodeCadeauxActif") && InfoVente.Carte.Card != null)
                {
                    // Counts the units of the configured gift code sold at zero price in the
                    // current debit (_DebitEncours), e.g. two lines with QT_Vte 1 and 2 give nb 3.
                    // Any positive count triggers a single PostClient call for the card's member
                    // number.
                    var nb = 0;
                    foreach (TDetVte detvte in _DebitEncours.DetVtes)
                    {
                        if (detvte.Code.Trim() == Parametre.CurrentUser.Params.GetString("FidelisaCodeCadeaux") && detvte.PVT == 0)
                        {
                            nb += detvte.QT_Vte;
                        }
                    }
                    if (nb > 0)
                    {
                        if (api == null)
                        {
                            api = new Utilitaire.FidelisaApi(ct);
                        }
                        api.PostClient(ct, Convert.ToInt64(ligvte.Carte.No_Membre));
                    }
                }
                //gain consommé lors de cette vente
                foreach (TModReg modreg in ligvte.ModRegs)
                {
                    // Each payment carrying a Gain is reported to the API as consumed. A
                    // replicated update is then sent on the sale's fidelite column with 1000,
                    // where the point posts below pass 1.
                    if (modreg.Gain != null)
                    {
                        if (api == null)
                        {
                            api = new Utilitaire.FidelisaApi(ct);
                        }
                        api.ConsommationGain(modreg.Gain.customer_id, modreg.Gain.uuid);
                        var ins = new Instructions();
                        ins.Add(new InsUpdateMagic("ligvte", new Field[] { new UField("fidelite", 1000, "+", "0") }, ligvte.No_Interne));
                        ct.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.HighPriority, RepCommon.Constantes.JobTypes.Gravity, new string[] { InfoVente.No_Magasin }, false);
                    }
                }

                //point sur toutes les cartes
                try
                {
                    // Any exception in this block is caught and dropped, so a failed point post or
                    // replication leaves the sale as already written.
                    if (api == null)
                    {
                        api = new Utilitaire.FidelisaApi(ct);
                    }
                    // N_Debit is split as a number: the low 14 bits (& 16383) come first, and the
                    // rest (>> 14) is padded to six digits. For example, 32771 gives "3-000002". A
                    // non-numeric N_Debit throws here and is caught below.
                    String message = string.Format("Sur vente {0}-{1:000000} caisse {2} magasin {3} du {4:d}", Convert.ToInt64(ligvte.N_Debit) & 16383, Convert.ToInt64(ligvte.N_Debit) >> 14, InfoVente.Caisse, InfoVente.Code_Magasin, InfoVente.Date_Vte);
                    // When the sale has an earlier sale (LigVteAvant) whose card was read, that
                    // sale's points are posted back negated on its card. The && chain skips
                    // PostPoint when there is no such card, and only a successful post updates
                    // fidelite.
                    if (ligvte.LigVteAvant != null && ligvte.LigVteAvant.Carte != null && ligvte.LigVteAvant.Carte.ReadOk() && api.PostPoint(ct, Convert.ToInt64(ligvte.LigVteAvant.Carte.No_Interne), -ligvte.LigVteAvant.N_Point, message))
                    {
                        var ins = new Instructions();
                        ins.Add(new InsUpdateMagic("ligvte", new Field[] { new UField("fidelite", 1, "+", "0") }, ligvte.No_Interne));
                        ct.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.HighPriority, RepCommon.Constantes.JobTypes.Gravity, new string[] { InfoVente.No_Magasin }, false);
                    }

                    // The current sale's N_Point are then posted to the card's No_Interne, whereas
                    // PostClient above used No_Membre.
                    if (api.PostPoint(ct, Convert.ToInt64(ligvte.Carte.No_Interne), ligvte.N_Point, message))
                    {
                        var ins = new Instructions();
                        ins.Add(new InsUpdateMagic("ligvte", new Field[] { new UField("fidelite", 1, "+", "0") }, ligvte.No_Interne));
                        ct.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.HighPriority, RepCommon.Constantes.JobTypes.Gravity, new string[] { InfoVente.No_Magasin }, false);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs inside MyReader.Execute on the reader's connection. The lock on this OVentes
        /// instance keeps concurrent runs of the handler from interleaving.
        /// </summary>
        private void MyReader_RawTraitement(SQLDirectReader Reader)
        {
            lock (this)
            {

                var ligvte = (TLigVte)Reader.ContextDatas[0];

                // Gift entries keyed by string; each value carries an article number, a quantity
                // and a point count that become detail lines below.
                var c = (Dictionary<string, TLigVte.TInfoCadeaux>)Reader.ContextDatas[1];
                var Vendeur = (LVendeur)Reader.ContextDatas[2];

                var ls = new Instructions();

                var pc = InfoVente.ParamChAuto.OptionChAuto;

                RepMessage msgRetour;

                //création bon en fin de ticket
                if (InfoVente.ParamChAuto.ReadOk() && ligvte.DetVtes.Count > 0 && ligvte.ModRegs.Count > 0 && !EnModif && !ligvte.DebitEnAttente)
                {
                    // A valid buy-back voucher payment counts only when it is not in the deleted
                    // quarantine state.
                    var rc = ligvte.ModRegs.RechercherRemise(ComportementReglement.BonRachatValide);
                    if (rc != null && rc.Quarantaine == TypeQuarantaine.Supprime)
                        rc = null;

                    // With SansRemise set, the voucher goes ahead only if RechercherRemise returns
                    // 0. The flag passed to it is true only when RbRemise is on and its activation
                    // date is on or before the sale date.
                    if (!pc.SansRemise || ligvte.ModRegs.RechercherRemise(Parametre.CurrentUser.Params.Comportement.RbRemise && Parametre.CurrentUser.Params.Comportement.DateDActivation.Date <= InfoVente.Date_Vte.Date) == 0)
                    {
                        // With SansFidelite set, the voucher also requires an empty gift map and
                        // no valid buy-back voucher payment.
                        if (!pc.SansFidelite || (c.Count == 0 && rc == null))
                        {
                            var Opt = pc;

                            // Both lists stay null when filtering is off or no line feeds their
                            // query, and a null list puts no restriction on the lines kept in the
                            // loop below.
                            List<string> listeSFam = null;
                            List<string> listecode = null;
                            if (Opt.Filtre)
                            {
                                var MyFilter = new ExtractionWindow.FrontEndFilterComponent();
                                MyFilter.XMLFilter = Opt.DonneeFiltre;

                                var listmod = "";
                                var listsf = "";
                                // Builds comma-separated lists from live lines: critmod numbers
                                // for every line, and sub-family numbers only for lines without an
                                // article code. The leading ", " is removed afterwards, so ", A,
                                // B" becomes "A, B" for the IN clause.
                                foreach (TDetVte detvte in ligvte.DetVtes)
                                {
                                    if (detvte.Quarantaine != TypeQuarantaine.Supprime)
                                    {
                                        if (detvte.No_Critmod != "" && detvte.No_Critmod != "%nil%")
                                        {
                                            listmod += ", " + detvte.No_Critmod;
                                        }
                                        if (detvte.Code == null || detvte.Code == "" || detvte.Code == "%nil%")
                                        {
                                            if (detvte.No_Sous_Famille != "%nil%")
                                            {
                                                listsf += ", " + detvte.No_Sous_Famille;
                                            }
                                        }
                                    }
                                }
                                if (listmod.Length > 0)
                                {
                                    listmod = listmod.Substring(2);
									// The filter component turns the stored XML filter into an
									// extra condition for this query, which is ANDed on when it is
									// not empty. Codes are kept without leading zeros or spaces,
									// e.g. "000123 " becomes "123", to match the code
									// normalisation used in the loop below.
									string requete = string.Format("SELECT co.code FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE cc.no_critmod IN ({0})", listmod);
                                    MyFilter.FilterQuery(requete);
                                    var filter = MyFilter.SQLFilter;
                                    if (filter != "")
                                        requete = requete + " AND " + filter;

                                    var MyReadercode = new SQLDirectReader(Reader.SQLConnection, requete);
                                    MyReadercode.DatasTraitment += (iReader, iSqlDataResult) =>
                                    {
                                        // The list is created inside the callback, so it stays
                                        // null, and no code filtering applies, if the callback
                                        // never runs.
                                        listecode = new List<string>();
                                        while (iSqlDataResult.DataReader.Read())
                                        {
                                            iReader.CancelCheck();
                                            listecode.Add(iSqlDataResult.DataReader.GetString(0).TrimStart('0').Trim());
                                        }
                                    };
                                    MyReadercode.Execute(Reader);
                                }
                                if (listsf.Length > 0)
                                {
                                    listsf = listsf.Substring(2);
									// Same pattern for sub-families: the filtered numbers are
									// stored without leading zeros, and a null listeSFam leaves
									// uncoded lines unfiltered.
									string query = string.Format("SELECT sf.no_sous_famille FROM sous_famille AS sf WHERE sf.no_sous_famille IN ({0})", listsf);

                                    MyFilter.FilterQuery(query);
                                    var filter = MyFilter.SQLFilter;
                                    if (filter != "")
                                        query = query + " AND " + filter;

                                    var MyReadersf = new SQLDirectReader(Reader.SQLConnection, query);
                                    MyReadersf.DatasTraitment += (iReader, iSqlDataResult) =>
                                    {
                                        listeSFam = new List<string>();
                                        while (iSqlDataResult.DataReader.Read())
                                        {
                                            iReader.CancelCheck();
                                            listeSFam.Add(iSqlDataResult.DataReader.GetString(0).TrimStart('0').Trim());
                                        }
                                    };
                                    MyReadersf.Execute(Reader);
                                }
                            }

                            // pv is compared with the tier thresholds, rm is the base for the Bon
                            // percentage, and Listart collects article numbers for the Montant
                            // mode.
                            decimal pv = 0, rm = 0;
                            List<string> Listart = new List<string>();
                            foreach (TDetVte detvte in ligvte.DetVtes)
                            {
                                if (detvte.Quarantaine != TypeQuarantaine.Supprime)
                                {
                                    if (Opt.Filtre)
                                    {
                                        // When filtering, a coded line whose article did not read
                                        // is kept only if ArtErr is set. A coded line with a read
                                        // article must appear in listecode, and an uncoded line
                                        // must appear in listeSFam.
                                        if (detvte.Code != "" && detvte.Code != "%nil%" && !detvte.Article.ReadOk())
                                        {
                                            if (!Opt.ArtErr)
                                                continue;
                                        }
                                        else if (detvte.Code != "" && detvte.Code != "%nil%")
                                        {
                                            if (listecode != null && listecode.IndexOf(detvte.Code.TrimStart('0').Trim()) < 0)
                                                continue;
                                        }
                                        else
                                        {
                                            if (listeSFam != null && listeSFam.IndexOf(detvte.No_Sous_Famille.TrimStart('0').Trim()) < 0)
                                                continue;
                                        }
                                    }

                                    // TotTicket counts every kept line in both totals. TotHT drops
                                    // sale or promo lines entirely. TotRisT counts them toward pv
                                    // but not toward rm or Listart, e.g. a normal line of 100 and
                                    // a promo line of 50 give pv 150 and rm 100.
                                    switch (Opt.CalculChAuto)
                                    {
                                        case CalculChAuto.TotTicket:
                                            pv += detvte.PVT;
                                            rm += detvte.PVT;
                                            if (detvte.Article.ReadOk())
                                            {
                                                Listart.Add(detvte.Article.No_Interne);
                                            }
                                            break;
                                        case CalculChAuto.TotHT:
                                            if (detvte.IsSoldeOrPromo)
                                                continue;
                                            pv += detvte.PVT;
                                            rm += detvte.PVT;
                                            if (detvte.Article.ReadOk())
                                            {
                                                Listart.Add(detvte.Article.No_Interne);
                                            }
                                            break;
                                        case CalculChAuto.TotRisT:
                                            pv += detvte.PVT;
                                            if (!detvte.IsSoldeOrPromo)
                                            {
                                                rm += detvte.PVT;
                                                if (detvte.Article.ReadOk())
                                                {
                                                    Listart.Add(detvte.Article.No_Interne);
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                            decimal remise = 0;
                            // Tiers are scanned from the last index down, and the first tier with
                            // Seuil <= pv wins. If no tier qualifies, remise stays 0 and no
                            // voucher is created.
                            switch (Opt.TypeChAuto)
                            {
                                // In Pourcentage mode the tier's Remise is the voucher amount. For
                                // the last tier with Repeat set, it is multiplied by the whole
                                // number of times Seuil fits in pv, e.g. Seuil 50, Remise 5 and pv
                                // 170 give 3 × 5 = 15. A last tier with Seuil 0 gives 0.
                                case TypeChAuto.Pourcentage:
                                    for (int i = Opt.NbPalier - 1; i >= 0; i--)
                                    {
                                        if (Opt.Paliers[i].Seuil <= pv)
                                        {
                                            if (i == Opt.NbPalier - 1 && Opt.Repeat)
                                            {
                                                if (Opt.Paliers[i].Seuil > 0)
                                                    remise = Math.Truncate(pv / Opt.Paliers[i].Seuil) * Opt.Paliers[i].Remise;

                                                break;
                                            }

                                            remise = Opt.Paliers[i].Remise;
                                            break;
                                        }
                                    }
                                    break;
                                // In Bon mode, Remise is a percentage of rm, rounded by
                                // Opt.Arrondi to TailleDecimal places, e.g. rm 80 at 10 gives 8.
                                case TypeChAuto.Bon:
                                    for (int i = Opt.NbPalier - 1; i >= 0; i--)
                                    {
                                        if (Opt.Paliers[i].Seuil <= pv)
                                        {
                                            remise = Opt.Arrondi.Round(rm * Opt.Paliers[i].Remise / 100, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                                            break;
                                        }
                                    }
                                    break;
                                // In Montant mode, each article's amount from critmodchauto for
                                // this parameter set is multiplied by the line quantity, e.g. 4 ×
                                // QT_Vte 3 = 12. Nothing is added when Listart is empty.
                                case TypeChAuto.Montant:
                                    var liart = "";
                                    foreach (string c2 in Listart)
                                        liart += ", " + c2;
                                    if (liart.Length > 0)
                                    {
                                        liart = liart.Substring(2);

										var MyReadermont = new SQLDirectReader(Reader.SQLConnection, string.Format("SELECT DISTINCT montant, no_article FROM critmodchauto WHERE no_paramchauto = '{0}' AND no_article IN({1})", InfoVente.ParamChAuto.No_Interne, liart));
                                        MyReadermont.DatasTraitment += (iReader, iSqlDataResult) =>
                                        {
                                            var list = new Dictionary<string, decimal>();
                                            while (iSqlDataResult.DataReader.Read())
                                            {
                                                iReader.CancelCheck();
                                                // Dictionary.Add throws if the same no_article comes
                                                // back with two different amounts, because DISTINCT
                                                // only merges identical pairs.
                                                list.Add(iSqlDataResult.DataReader.GetString(1), iSqlDataResult.DataReader.GetDecimal(0));
                                            }
                                            iReader.ContextReturnData = list;
                                        };
                                        MyReadermont.Execute(Reader);

                                        var listd = (Dictionary<string, decimal>)MyReadermont.ContextReturnData;
                                        foreach (TDetVte detvte in ligvte.DetVtes)
                                        {
                                            if (detvte.Quarantaine != TypeQuarantaine.Supprime && detvte.Article.ReadOk() && Listart.Contains(detvte.No_Article) && listd.ContainsKey(detvte.No_Article))
                                            {
                                                remise += listd[detvte.No_Article] * detvte.QT_Vte;
                                            }
                                        }
                                    }
                                    break;
                            }
                            // Only a positive amount creates a voucher. It is a payment-type TBon
                            // dated on the sale day, given a validity date only when NombreJours
                            // is positive, linked to the card and the sale line, and added to
                            // ligvte.Bons so the write below includes it.
                            if (remise > 0)
                            {
                                var bon = new TBon();
                                bon.Date_Emis = InfoVente.Date_Vte;
                                bon.Libelle = LoadPack.StringFormat("Création en fin de ticket : {0:d}", bon.Date_Emis);
                                bon.Montant = remise;
                                bon.No_Monnaies = InfoVente.No_Monnaies;
                                bon.Type_Bon = TType_Bon.Moyen_Paiement;
                                var op = ParamVente.OptionVente.SelectParamBon(bon.Type_Bon);
                                if (op.NombreJours > 0)
                                {
                                    bon.Date_Validite = InfoVente.Date_Vte.AddDays(op.NombreJours);
                                }
                                bon.SetCarte(ligvte.Carte);
                                bon.No_LigVte = ligvte.No_Interne;
                                ligvte.Bons.Add(bon);
                            }
                        }
                    }
                }

                //création point cadeaux
                foreach (TLigVte.TInfoCadeaux infocad in c.Values)
                {
                    // Each gift entry with an article and a positive quantity becomes an extra
                    // detail line. A missing article, critmod or code throws UEG_Exception before
                    // anything is sent to the replicator.
                    if (infocad.No_Article != "" && infocad.Qte > 0)
                    {
                        var detvte = new TDetVte();
                        var art = TarificationArticle.CreateOnNo_article(infocad.No_Article, InfoVente.Date_Vte, Reader);
                        if (!art.ReadOk())
                        {
                            throw new UEG_Exception(16777290);
                        }

                        var critmod = LCritmod.CreateOnCritmod(art.No_Critmod, InfoVente.No_Pays, InfoVente.Date_Vte, Reader);
                        if (!critmod.ReadOk())
                        {
                            throw new UEG_Exception(16777290);
                        }

                        // Takes the code from the first row found for the article's critmod and
                        // size, or "" when there is no row, which then throws below.
                        var reader = new SQLDirectReader(Reader.SQLConnection, String.Format("SELECT c.code FROM article AS a LEFT JOIN critcode AS cc ON(cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) LEFT JOIN code AS c ON(c.no_code = cc.no_code) WHERE a.no_article = '{0}'", infocad.No_Article));
                        reader.DatasTraitment += (iReader, iSqlDataResult) =>
                        {
                            if (iSqlDataResult.DataReader.Read())
                            {
                                iReader.ContextReturnData = iSqlDataResult.DataReader.GetString(0);
                            }
                            else
                            {
                                iReader.ContextReturnData = "";
                            }
                        };
                        reader.Execute(Reader);
                        var code = (string)reader.ContextReturnData;
                        if (code == "")
                        {
                            throw new UEG_Exception(16777290);
                        }

                        // Création d'un DetVte pour le point cadeaux produit par le paramétrage des critères
                        detvte.SetArticle(art);
                        detvte.SetCritmod(critmod);
                        detvte.No_LigVte = _DebitEncours.No_Interne;
                        var lt = critmod.Modele.Groupe_Taxe.Taxes;
                        
                        detvte.PV = art.PVA;
                        detvte.SetVendeur(Vendeur);
                        detvte.QT_Vte = infocad.Qte;
                        detvte.TypeVente = TTypeVente.Avoir;
                        detvte.Code = code;
                        detvte.No_LigVte = _DebitEncours.No_Interne;
                        detvte.SetTaxes(lt);
                        detvte.PVT = 0;
                        detvte.PointCadeaux = infocad.Point;
                        ligvte.DetVtes.Add(detvte);
                    }
                }

                // One instruction set writes the sale line with its details, payments and
                // vouchers. A non-success answer throws RepException, so the rest of this handler
                // and the loyalty calls in TraitmentFt_TraitmentProc do not run.
                ls.Add(ligvte.InstructionWrite());
                
                msgRetour = SGBDM.SendToReplicateur(Reader, ls, new string[] { InfoVente.No_Magasin });

                if (msgRetour.AnswerCode != RepCommon.Constantes.RepMessageCode.Success)
                {
                    throw new RepException(msgRetour);
                }

                // On success, StrErr carries XML with the internal numbers assigned on the
                // replicator side.
                var noReturns = SerializableXml<NoReturns>.LoadFromXML(msgRetour.StrErr);
                // Only for a sale not yet read, i.e. a new one, the ticket number assigned
                // centrally is read back into N_Debit, or set to "" if the row is absent. The
                // cp_carte numbers are then returned through ContextReturnData.
                if (!ligvte.ReadOk() && noReturns != null)
                {
                    var no_ligvte = noReturns.ReturnNo_Interne("ligvte");

                    //on recupere le n_debit le numero du ticket attribué par la caisse centrale
                    var reader = new SQLDirectReader(Reader.SQLConnection, String.Format("SELECT n_debit FROM ligvte WHERE no_ligvte = '{0}'", no_ligvte));
                    reader.DatasTraitment += (iReader, iSqlDataResult) =>
                    {
                        iReader.CancelCheck();
                        if (iSqlDataResult.DataReader.Read())
                        {
                            ligvte.N_Debit = iSqlDataResult.DataReader.GetString(0);
                        }
                        else
                        {
                            ligvte.N_Debit = "";
                        }
                    };
                    reader.Execute(Reader);
                    Reader.ContextReturnData = new object[] { noReturns.ReturnNo_Internes("cp_carte") };
                }
                // Called for both new and existing sales, with whatever LoadFromXML returned.
                ligvte.SetNoReturns(noReturns);

                // When the current debit has the cash payment found by RechercherRegMoins and a
                // customer display is active, its Rg is negated for the total shown, e.g. -5.20
                // shows as 5.20, and queued as a "Rendu monnaie" entry.
                var rg = _DebitEncours.ModRegs.RechercherRegMoins(ComportementReglement.Espece);
                if (rg != null && _IsAfficheur())
                {
                    GestionAfficheur.AfficheurEnCours.ModeVente = true;

                    // Envoi du rendu espèces sur l'afficheur client
                    var dv = new DonneeVente();
                    dv.Total = true;
                    dv.Symbole = InfoVente.SymboleMonetaire;
                    dv.PrixTotal = -rg.Rg;
                    dv.Text = LoadPack.Translate("Rendu monnaie");
                    GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(dv);

                }
            }
        }
        #endregion
    }
}

/*
 * Books the goods received from a transfer against open purchase orders, for the movement given by
 * GetMvtEntNoMvtEnt and the shop given by GetMagasinReception. MiseAJourDesCde reads the
 * movement's models and builds one reception header per order row read. For each model it spreads
 * the transferred quantities over the remaining order quantities in three passes, then writes the
 * movement lines through the replicator; at the end the headers are updated and linked to the
 * receiving shop. The CdeArt objects are shared by three indexes, so a quantity booked through one
 * index shows through the others. The nested classes describe the mvtent, mvtmagasin, mvtcde,
 * mvtrec and mvtmagasinlien tables to the TRefTable layer, and MetierAction reads mvtmagasin rows
 * and sets their action flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepMetier;
using System.Data;
using RepCommon;
using Constantes = RepCommon.Constantes;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using RepGestionBase.Replication;
using LoadResources;
using GestionBase.ClassWrite;
using Npgsql;
using RepGestionSQL;

namespace norteRo.Metier.Mouvement
{
    #region Entête MVT

    public partial class MetierMvt : CMetier, IOptionOArondi
    {

        /// <summary>
        /// Depends on _DicCde holding the order numbers to match, on the movement accessors
        /// (GetMvtEntNoMvtEnt, GetMagasinReception, GetMvtCdeCoefPa) and on _MvtEnt for the final
        /// mvtrec rows; instructions are sent to the replicator as they are produced rather than in
        /// one batch.
        /// </summary>
        public void MiseAJourDesCde(ContexteMetier ContexteMetier)
        {
            // Tax sets cached by no_groupe_taxe for the whole call, across all models and orders,
            // so each group is loaded once; the date and shop used are those of the header being
            // processed when the group is first met.
            Dictionary<long, LTaxes> _taxes = new Dictionary<long, LTaxes>();
            List<long> listcritmod = new List<long>();

            // DISTINCT gives each model once, so the model loop below runs once per model present
            // on the movement's lines.
            ContexteMetier.SQLReader(string.Format(@"SELECT distinct no_critmod 
                                                            FROM mvtent 
                                                            LEFT JOIN mvtmagasin USING(no_mvtent) 
                                                            LEFT JOIN mvtlig USING(no_mvtmagasin) WHERE no_mvtent = {0}", GetMvtEntNoMvtEnt()), d =>
                                                            {
                                                                listcritmod.Add(d.DataReader.GetInt64(0));
                                                            });


            // Reception headers keyed by order number; they live outside the model loop, so one
            // header per order gathers lines from every model and is inserted at most once.
            Dictionary<long, REntMvt> dicEntMvt = new Dictionary<long, REntMvt>();

            ContexteMetier.SQLReader(string.Format(@"SELECT no_entcde, no_fournisseur FROM entcde", StringSQL.GenerationIN(_DicCde.Keys)), d =>
            {
                // Both numbers are read as 32-bit values and widened to long for the keys and
                // strings below.
                long no_fournisseur = d.DataReader.GetInt32(1);
                long no_entcde = d.DataReader.GetInt32(0);

                REntMvt entmvt = new REntMvt();
                // A zero coefficient means none is set and the header falls back to 1; for example
                // 0 gives 1, while 1.2 stays 1.2.
                if (GetMvtCdeCoefPa() != decimal.Zero)
                    entmvt.Coef_Pa = GetMvtCdeCoefPa();
                else
                    entmvt.Coef_Pa = 1;

                entmvt.Date_Ent = GetMvtEntDateValeur();
                entmvt.Flag_Type = TypeMvt.Reception;
                entmvt.No_Collection = GetMvtEntNoCollection().ToString();
                entmvt.No_Fournisseur = no_fournisseur.ToString();
                entmvt.No_Magasin = GetMagasinReception().ToString();
                entmvt.No_Entcde = no_entcde.ToString();
                entmvt.Frais = decimal.Zero;
                entmvt.Libelle = LoadPack.StringFormat("Réception sur transfert");
                // MAJ starts at -1 on the header; the final loop of this method sets maj to 2 in
                // entmvt for the headers that were stored.
                entmvt.MAJ = -1;
                entmvt.TagMvt = "";

                // Dictionary.Add throws if the same order number is read twice, so each order must
                // come back once.
                dicEntMvt.Add(no_entcde, entmvt);
            });


            foreach (long critmod in listcritmod)
            {
                // Transfer lines for this movement, receiving shop and model; no_magasinlien is
                // taken as the shop that asked for the goods and ordre identifies the size, which
                // is how they are matched to order details below.
                List<TransfertInfo> listinfotra = new List<TransfertInfo>();
                ContexteMetier.SQLReader(string.Format(@"SELECT qt_cde, mm.no_magasinlien, lt.ordre, lt.no_libtaille, a.no_critmod
                                                            FROM mvtent AS e
                                                            LEFT JOIN mvtmagasin AS mm USING(no_mvtent) 
                                                            LEFT JOIN mvtlig AS l USING(no_mvtmagasin)
                                                            LEFT JOIN mvtdet AS d USING(no_mvtlig) 
                                                            LEFT JOIN article AS a USING(no_article)
                                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                                            WHERE e.no_mvtent = {0} and mm.no_magasin = {1} AND l.no_critmod = {2}",
                                                    GetMvtEntNoMvtEnt(), GetMagasinReception(), critmod), d =>
                                                    {
                                                        TransfertInfo trans = new TransfertInfo();
                                                        trans.Qt_Cde = d.DataReader.GetInt32(0);
                                                        trans.No_MagasinDemande = d.DataReader.GetInt64(1);
                                                        trans.Ordre = d.DataReader.GetInt32(2);
                                                        trans.No_LibTaille = d.DataReader.GetInt64(3);
                                                        trans.No_CritMod = d.DataReader.GetInt64(4);
                                                        listinfotra.Add(trans);
                                                    });

                // Size order, then order shop, then details: the index used by the three matching
                // passes.
                Dictionary<int, Dictionary<long, List<CdeArt>>> dicCde = new Dictionary<int, Dictionary<long, List<CdeArt>>>();
                // Model, then size, then details: used to find a detail to copy or to book on when
                // no ordered detail has the transferred size.
                Dictionary<long, Dictionary<long, List<CdeArt>>> dicCdecrit = new Dictionary<long, Dictionary<long, List<CdeArt>>>();
                // Order, then order line, then details: drives which headers and lines get
                // written.
                Dictionary<long, Dictionary<long, List<CdeArt>>> dicCdeRecep = new Dictionary<long, Dictionary<long, List<CdeArt>>>();

                // The first column is the quantity still open on each order detail; for example 10
                // ordered, 4 delivered and 1 cancelled gives 5 as QteCde. Only orders in _DicCde
                // and the current model are read.
                ContexteMetier.SQLReader(string.Format(@"SELECT d.qt_cde - d.qt_liv - d.qt_ann, a.no_libtaille, d.no_detcde, d.pa_hc, d.pa, d.pv, lt.ordre, e.no_magasin, l.no_ligcde, e.no_entcde, c.pm, mo.no_groupe_taxe, l.no_critmod
                                                                FROM detcde AS d
                                                                LEFT JOIN ligcde AS l USING(no_ligcde)
                                                                LEFT JOIN entcde AS e USING(no_entcde)
                                                                LEFT JOIN critmod AS c USING(no_critmod)
                                                                LEFT JOIN modele AS mo USING(no_modele)
                                                                LEFT JOIN article AS a USING(no_article) 
                                                                LEFT JOIN libtaille AS lt USING(no_libtaille)
                                                                WHERE l.no_entcde IN({0}) AND l.no_critmod = {1}", StringSQL.GenerationIN(_DicCde.Keys), critmod), d =>
                {
                    CdeArt entmvtcde = new CdeArt();
                    entmvtcde.QteCde = d.DataReader.GetInt32(0);
                    entmvtcde.No_LibTaille = d.DataReader.GetInt64(1);
                    entmvtcde.No_DetCde = d.DataReader.GetInt64(2);
                    entmvtcde.PA_HC = d.DataReader.GetDecimal(3);
                    entmvtcde.PA = d.DataReader.GetDecimal(4);
                    entmvtcde.PV = d.DataReader.GetDecimal(5);
                    entmvtcde.Order = d.DataReader.GetInt32(6);
                    entmvtcde.No_Magasin = d.DataReader.GetInt64(7);
                    entmvtcde.no_ligcde = d.DataReader.GetInt64(8);
                    entmvtcde.no_entcde = d.DataReader.GetInt64(9);
                    entmvtcde.PM = d.DataReader.GetBoolean(10);
                    entmvtcde.no_groupe_taxe = d.DataReader.GetInt64(11);
                    entmvtcde.no_critmod = d.DataReader.GetInt64(12);

                    // The same CdeArt instance is put in all three indexes, so every later change
                    // to qteLiv is seen through each of them.
                    if (!dicCde.ContainsKey(entmvtcde.Order))
                        dicCde.Add(entmvtcde.Order, new Dictionary<long, List<CdeArt>>());

                    if (!dicCde[entmvtcde.Order].ContainsKey(entmvtcde.No_Magasin))
                        dicCde[entmvtcde.Order].Add(entmvtcde.No_Magasin, new List<CdeArt>());

                    dicCde[entmvtcde.Order][entmvtcde.No_Magasin].Add(entmvtcde);


                    if (!dicCdeRecep.ContainsKey(entmvtcde.no_entcde))
                        dicCdeRecep.Add(entmvtcde.no_entcde, new Dictionary<long, List<CdeArt>>());

                    if (!dicCdeRecep[entmvtcde.no_entcde].ContainsKey(entmvtcde.no_ligcde))
                        dicCdeRecep[entmvtcde.no_entcde].Add(entmvtcde.no_ligcde, new List<CdeArt>());

                    dicCdeRecep[entmvtcde.no_entcde][entmvtcde.no_ligcde].Add(entmvtcde);

                    if (!dicCdecrit.ContainsKey(entmvtcde.no_critmod))
                        dicCdecrit.Add(entmvtcde.no_critmod, new Dictionary<long, List<CdeArt>>());

                    if (!dicCdecrit[entmvtcde.no_critmod].ContainsKey(entmvtcde.No_LibTaille))
                        dicCdecrit[entmvtcde.no_critmod].Add(entmvtcde.No_LibTaille, new List<CdeArt>());
                      
                    dicCdecrit[entmvtcde.no_critmod][entmvtcde.No_LibTaille].Add(entmvtcde);
                });


                // Pass 1: each transfer's outstanding quantity (Qt_Cde − Qt_Liv) is matched first
                // against details of the same size order whose order shop is the shop that asked
                // for the goods.
                foreach (TransfertInfo trans in listinfotra)
                {
                    if ((trans.Qt_Cde - trans.Qt_Liv) > 0)
                    {
                        // The foreach that follows is the body of this if, so it runs only when
                        // both the size order and the requesting shop are present.
                        if (dicCde.ContainsKey(trans.Ordre) && dicCde[trans.Ordre].ContainsKey(trans.No_MagasinDemande))
                            
                        foreach (CdeArt cdeart in dicCde[trans.Ordre][trans.No_MagasinDemande])
                        {
                            // If this detail can absorb the whole outstanding transfer quantity it
                            // takes it all, otherwise it takes only what it still has open.
                            // Example: 5 outstanding over details with 3 and 4 open gives 3 to the
                            // first and 2 to the second, leaving the transfer settled and 2 still
                            // open on the second. Once the transfer is settled, later details pass
                            // this test and receive 0.
                            if ((cdeart.QteCde - cdeart.qteLiv) >= (trans.Qt_Cde - trans.Qt_Liv))
                            {
                                int qte = trans.Qt_Cde - trans.Qt_Liv;
                                cdeart.qteLiv += qte;
                                trans.Qt_Liv += qte;
                            }
                            else
                            {
                                // Details with nothing open, or a negative open quantity, are
                                // skipped.
                                if (((cdeart.QteCde - cdeart.qteLiv) > 0) && ((trans.Qt_Cde - trans.Qt_Liv) > 0))
                                {
                                    int qte = (cdeart.QteCde - cdeart.qteLiv);
                                    cdeart.qteLiv += qte;
                                    trans.Qt_Liv += qte;
                                }
                            }
                        }
                    }
                }
                        // Pass 2: whatever pass 1 could not place is matched with the same rule
                        // against details of the same size order for any shop.
                        foreach (TransfertInfo trans in listinfotra)
                        {
                            if ((trans.Qt_Cde - trans.Qt_Liv) > 0)
                            {
                                if (dicCde.ContainsKey(trans.Ordre))
                                    foreach (long no_mag in dicCde[trans.Ordre].Keys)
                                    {
                                        foreach (CdeArt cdeart in dicCde[trans.Ordre][no_mag])
                                        {
                                            if ((cdeart.QteCde - cdeart.qteLiv) >= (trans.Qt_Cde - trans.Qt_Liv))
                                            {
                                                int qte = trans.Qt_Cde - trans.Qt_Liv;
                                                cdeart.qteLiv += qte;
                                                trans.Qt_Liv += qte;
                                            }
                                            else
                                            {
                                                if (((cdeart.QteCde - cdeart.qteLiv) > 0) && ((trans.Qt_Cde - trans.Qt_Liv) > 0))
                                                {
                                                    int qte = (cdeart.QteCde - cdeart.qteLiv);
                                                    cdeart.qteLiv += qte;
                                                    trans.Qt_Liv += qte;
                                                }
                                            }
                                        }
                                    }
                            }
                        }
                        

                         // Pass 3: quantity still outstanding is booked even beyond what was
                         // ordered, so no received unit is lost.
                         foreach (TransfertInfo trans in listinfotra)
                         {
                             if ((trans.Qt_Cde - trans.Qt_Liv) > 0)
                             {
                                 if (dicCde.ContainsKey(trans.Ordre))
                                     foreach (long no_mag in dicCde[trans.Ordre].Keys)
                                     {
                                         // The first detail enumerated receives the whole
                                         // remainder; after that recepmanquant is 0 for the
                                         // others. Example: 2 units left gives the first detail
                                         // qteLiv + 2 and brings Qt_Liv up to Qt_Cde.
                                         foreach (CdeArt cdeart in dicCde[trans.Ordre][no_mag])
                                         {
                                            int recepmanquant = (trans.Qt_Cde - trans.Qt_Liv);
                                            cdeart.qteLiv = cdeart.qteLiv + recepmanquant;
                                            trans.Qt_Liv += recepmanquant;
                                         }
                                     }
                                 else
                                 {
                                         // No ordered detail has this size. The remainder goes to
                                         // a detail of that size under the model, which is created
                                         // from an existing detail when needed.
                                         if (dicCdecrit.ContainsKey(trans.No_CritMod))
                                         {
                                            // The first detail of the first size enumerated for
                                            // the model serves as a template for order, order
                                            // line, shop, tax group and prices.
                                            CdeArt transcde = null;
                                            foreach (long libtaille in dicCdecrit[trans.No_CritMod].Keys)
                                            {
                                                foreach (CdeArt cdela in dicCdecrit[trans.No_CritMod][libtaille])
                                                {
                                                    transcde = cdela;
                                                    break;
                                                }
                                                break;
                                            }
                                            if (transcde != null)
                                            {
                                                // The size check stops a second transfer of the same
                                                // size from adding another synthetic detail; the
                                                // later transfer accumulates on the one already
                                                // created.
                                                if (dicCdeRecep.ContainsKey(transcde.no_entcde) && dicCdeRecep[transcde.no_entcde].ContainsKey(transcde.no_ligcde) && !dicCdecrit[trans.No_CritMod].ContainsKey(trans.No_LibTaille))
                                                {
                                                    // The synthetic detail has No_DetCde 0 and QteCde 0
                                                    // to mark it as not coming from detcde. It goes into
                                                    // dicCdecrit and dicCdeRecep only, so later
                                                    // transfers of this size also reach this branch and
                                                    // it is written under the template's order line.
                                                    CdeArt cdelii = new CdeArt();
                                                    cdelii.no_critmod = transcde.no_critmod;
                                                    cdelii.No_DetCde = 0;
                                                    cdelii.no_entcde = transcde.no_entcde;
                                                    cdelii.no_groupe_taxe = transcde.no_groupe_taxe;
                                                    cdelii.No_LibTaille = trans.No_LibTaille;
                                                    cdelii.no_ligcde = transcde.no_ligcde;
                                                    cdelii.No_Magasin = transcde.No_Magasin; 
                                                    cdelii.Order = trans.Ordre;
                                                    cdelii.PA = transcde.PA;
                                                    cdelii.PA_HC = transcde.PA_HC;
                                                    cdelii.PM = transcde.PM;
                                                    cdelii.PV = transcde.PV; 
                                                    cdelii.QteCde = 0;
                                                    cdelii.qteLiv = 0;

                                                    List<CdeArt> transart = new List<CdeArt>();
                                                    transart.Add(cdelii);
                                                    dicCdecrit[trans.No_CritMod].Add(trans.No_LibTaille, transart);
                                                    dicCdeRecep[transcde.no_entcde][transcde.no_ligcde].Add(cdelii);
                                                }
                                                // The remainder is added to the first detail stored
                                                // at the transfer's size; trans.Qt_Liv is not
                                                // changed on this path.
                                                int transqt = (trans.Qt_Cde - trans.Qt_Liv);
                                                dicCdecrit[trans.No_CritMod][trans.No_LibTaille][0].qteLiv += transqt;
                                            }
                                            }
                                        }
                                     }
                                 }


                // Writing: only orders where at least one detail received a non-zero quantity get
                // a header and lines.
                foreach (long no_entcde in dicCdeRecep.Keys)
                {

                    // cdevide becomes true as soon as any detail of any line of this order has a
                    // non-zero qteLiv. The outer loop keeps running, but the flag stays set.
                    Boolean cdevide = false;
                    foreach (long no_ligcde in dicCdeRecep[no_entcde].Keys)
                    {
                        foreach (CdeArt cde in dicCdeRecep[no_entcde][no_ligcde])
                        {
                            if (cde.qteLiv != 0)
                            {
                                cdevide = true;
                                break;
                            }
                            if (cdevide)
                                break;
                        }
                    }

                    if (cdevide)
                    {

                    // entMvts wraps this order's single header so that its write instructions can
                    // be produced.
                    REntMvts entMvts = new REntMvts();

                    entMvts.Add(dicEntMvt[no_entcde]);
                    // The header is inserted only while ReadOk reports it as not stored. The
                    // number the replicator returns for entmvt becomes its No_Interne, which the
                    // lines below reference, and later models reuse the same header.
                    if (!dicEntMvt[no_entcde].ReadOk())
                    {
                        // Enregistrement de l'entmvt
                        Instructions insts = entMvts.InstructionWrite();

                        string newNoInterne = ContexteMetier.
                                        SendToReplicateur(insts, Constantes.RepPriorities.Normal, Constantes.JobTypes.Utilisateur).
                                        ReturnNo_Interne("entmvt");
                        dicEntMvt[no_entcde].SetNoInterne(newNoInterne);

                    }

                    entMvts.ForceNew();
                    
                        foreach (long no_ligcde in dicCdeRecep[no_entcde].Keys)
                        {
                            // The same test is applied per line: a line is built only if at least
                            // one of its details has a non-zero qteLiv.
                            cdevide = false;
                            foreach (CdeArt cde in dicCdeRecep[no_entcde][no_ligcde])
                            {
                                if (cde.qteLiv != 0)
                                {
                                    cdevide = true;
                                    break;
                                }
                            }

                            if (cdevide)
                            {
                                RLigMvt ligmvt = new RLigMvt();
                                // The line is tied to the current model and the order line;
                                // No_Entmvt is read after the header insert, so it carries the
                                // header's number.
                                ligmvt.No_Critmod = critmod.ToString();
                                ligmvt.No_Ligcde = no_ligcde.ToString();
                                ligmvt.No_Entmvt = dicEntMvt[no_entcde].No_Interne;
                                dicEntMvt[no_entcde].LigMvts.Add(ligmvt);

                                foreach (CdeArt ca in dicCdeRecep[no_entcde][no_ligcde])
                                {
                                    // The tax group is loaded once and cached; later details of
                                    // any order in the same group reuse it.
                                    if (!_taxes.ContainsKey(ca.no_groupe_taxe))
                                    {
                                        ContexteMetier.SQLReader(Reader =>
                                        {
                                            LGroupe_Taxe groupe = LGroupe_Taxe.CreateOnGroupe_Taxe(ca.no_groupe_taxe.ToString(), dicEntMvt[no_entcde].Date_Ent, GetMagasinReception().ToString(), Reader);
                                            _taxes.Add(ca.no_groupe_taxe, groupe.Taxes);
                                        });
                                    }

                                    // PM is assigned for each detail, so the line keeps the PM of
                                    // its last detail.
                                    ligmvt.PM = ca.PM;

                                    if (ca.qteLiv != 0)
                                    {
                                        RDetMvt detmvt = new RDetMvt();
                                        long no_article = 0;
                                        decimal pa_hc = 0;
                                        decimal pv = 0;
                                        // Looks for an existing article of the model at this size
                                        // order in the header's shop. If several rows match, the
                                        // last one read wins; if none matches, no_article stays 0.
                                        ContexteMetier.SQLReader(string.Format(@"SELECT no_article, pa_hc, pva
                                                            FROM article AS a
                                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                                            WHERE no_critmod = {0} and no_magasin = {1} AND ordre = {2}", critmod, dicEntMvt[no_entcde].No_Magasin, ca.Order), data =>
                                        {
                                            no_article = data.DataReader.GetInt64(0);
                                            pa_hc = data.DataReader.GetDecimal(1);
                                            pv = data.DataReader.GetDecimal(2);
                                        });

                                        if (no_article != 0)
                                        {
                                            detmvt.No_Article = no_article.ToString();
                                            // For a synthetic detail with PM set, prices come from
                                            // the existing article, with PA taken from pa_hc.
                                            if (ca.PM && ca.No_DetCde == 0)
                                            {
                                                ca.PA_HC = pa_hc;
                                                ca.PA = pa_hc;
                                                ca.PV = pv;
                                            }
                                        }
                                        else
                                        {
                                            // No article exists yet, so a new one carrying the
                                            // detail's prices is attached. With a coefficient set,
                                            // PA is PA_HC times the header coefficient (for
                                            // example 10 × 1.2 = 12); otherwise the order PA is
                                            // kept.
                                            RArticle article = new RArticle();
                                            article.No_Critmod = ligmvt.No_Critmod;
                                            article.No_LibTaille = ca.No_LibTaille.ToString();
                                            article.No_Magasin = dicEntMvt[no_entcde].No_Magasin;
                                            article.PA_HC = ca.PA_HC;
                                            if (GetMvtCdeCoefPa() != decimal.Zero)
                                                article.PA = ca.PA_HC * dicEntMvt[no_entcde].Coef_Pa;
                                            else
                                                article.PA = ca.PA;
                                            article.PVA = ca.PV;

                                            detmvt.SetArticle(article);
                                        }


                                        // The quantity received is the total that the passes
                                        // booked on this detail.
                                        detmvt.Qt_Liv += ca.qteLiv;

                                        // Synthetic details carry an empty No_DetCde instead of 0.
                                        if (ca.No_DetCde != 0)
                                            detmvt.No_DetCde = ca.No_DetCde.ToString();
                                        else
                                            detmvt.No_DetCde = "";

                                        detmvt.No_LibTaille = ca.No_LibTaille.ToString();
                                        detmvt.PA_HC = ca.PA_HC;
                                        // The same price rule as for a new article, so the
                                        // movement detail and a created article agree on PA.
                                        if (GetMvtCdeCoefPa() != decimal.Zero)
                                            detmvt.PA = ca.PA_HC * dicEntMvt[no_entcde].Coef_Pa;
                                        else
                                            detmvt.PA = ca.PA;
                                        detmvt.PV = ca.PV;
                                        // _taxes was filled above for this group, so the lookup
                                        // finds it.
                                        detmvt.SetTaxes(_taxes[ca.no_groupe_taxe]);

                                        ligmvt.DetMvts.Add(detmvt);
                                    }
                                }
                            }
                            {
                                Instructions insts = entMvts.InstructionWrite();
                                ContexteMetier.SendToReplicateur(insts, Constantes.RepPriorities.Normal, Constantes.JobTypes.Utilisateur);
                                dicEntMvt[no_entcde].LigMvts.Clear();
                            }
                        }

                    }
                }
            }

            // Every header already written is set to maj = 2 and linked to the
            // receiving shop in mvtrec. This runs once, after every order and every model.
            Instructions inst = new Instructions();
            foreach (REntMvt entm in dicEntMvt.Values)
            {
                if (entm.ReadOk())
                {
                    inst.Add(new InstUpdateNoInterne("entmvt", new Field[] { new Field("maj", 2) }, entm.No_Interne));

                    // The mvtrec rows go into _MvtEnt's mvtrec table and are not part of inst, so
                    // they are not sent by the call below.
                    TClassTable mvtrec = _MvtEnt.GetTables("mvtrec").AddNewClassTable();
                    mvtrec["no_entmvt"] = entm.No_Interne;
                    mvtrec["no_magasin"] = GetMagasinReception();
                }
            }
            {
                // The replicator is called only when at least one header was stored.
                if (inst.Count > 0)
                {
                    ContexteMetier.SendToReplicateur(inst, Constantes.RepPriorities.Normal, Constantes.JobTypes.Utilisateur);
                }
            }
        }

        /// <summary>
        /// Only stores the flag in _OneFournisseurEnCde.
        /// </summary>
        public void SetOneFournisseurEnCde(bool OneFournisseur)
        {
            _OneFournisseurEnCde = OneFournisseur;
        }

        public TClassWrites<REntMvt> entmvt { get; set; }
        #region MetierDiff

        // Classe pour metier diff
        public class MetierDiff : IMetierData
        {

            /// <summary>
            /// Read-only record: each value is set once by the constructor and exposed through
            /// get-only properties, with no checks on the values passed.
            /// </summary>
            private object[] _ModCrit;
            private object[] _Taille;
            private string _Erreur;
            private RepGestionBase.Utilitaire.Typeligne _Typeligne;
            private int _Qte;
            private string _Collection;
            private long _Code_Bon;

            public object[] ModCrit
            {
                get { return this._ModCrit; }
            }

            public object[] Taille
            {
                get { return this._Taille; }
            }

            public string Erreur
            {
                get { return this._Erreur; }
            }

            public RepGestionBase.Utilitaire.Typeligne Typeligne
            {
                get { return this._Typeligne; }
            }

            public int Qte
            {
                get { return this._Qte; }
            }

            public string Collection
            {
                get { return this._Collection; }
            }

            public long Code_Bon
            {
                get { return this._Code_Bon; }
            }

            public MetierDiff(object[] ModCrit, object[] Taille, string Erreur, RepGestionBase.Utilitaire.Typeligne Typeligne, int Qte, string Collection, long Code_Bon)
            {
                this._ModCrit = ModCrit;
                this._Taille = Taille;
                this._Erreur = Erreur;
                this._Typeligne = Typeligne;
                this._Qte = Qte;
                this._Collection = Collection;
                this._Code_Bon = Code_Bon;
            }
        }

        #endregion MetierDiff

        #region Action
        /// <summary>
        /// Business object over mvtmagasin rows, used to load selected rows and set their action
        /// flag.
        /// </summary>
        public class MetierAction : CMetier
        {

            /// <summary>
            /// A single table level described by Ref_Action; Load and both SetAction overloads rely
            /// on it being ClassTables[0].
            /// </summary>
            protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
            {
                return new TClassTable[] { new TClassTables(Parent, new Ref_Action(), ContexteCMetier) };
            }

            public void Load(ContexteMetier CM, List<string> Nos)
            {
                // Restricts the load to rows whose internal number is in Nos, using the table's
                // alias and number column for the IN filter.
                base.Load(CM, new ChampWhere(ClassTables[0].Comportement.Alias, string.Format("{0}.{1} IN({2})", ClassTables[0].Comportement.Alias, ClassTables[0].Comportement.NomNo_Interne, RepCommon.StringSQL.GenerationIN(Nos))));
            }

            public void SetAction(bool Action)
            {
                // Sets action on every loaded row.
                foreach (TClassTable cl in ClassTables[0])
                {
                    cl["action"] = Action;
                }
            }

            public void SetAction(string no_ent, bool Action)
            {
                // The row is found through GetNo with no_ent. If no rows are loaded, the loop body
                // never runs and nothing is set.
                foreach (TClassTable cl in ClassTables[0])
                {
                    ClassTables[0].GetNo(no_ent)["action"] = Action;
                }
            }

            /// <summary>
            /// No data checks apply: the result is always an empty list.
            /// </summary>
            public override System.Collections.Generic.List<int> ListCheckData(IParamsValues IParamsValues)
            {
                return new System.Collections.Generic.List<int>();
            }

            #region TRefTable
            // Classe pour la gestion de la table mvtmagasin
            public class Ref_Action : TRefTable
            {

                public Ref_Action()
                    : base("mvtmagasin")
                {
                     
                    // On construction every column is set to TypeRW.Lecture, then no_mvtmagasin to
                    // TypeRW.Read and action to TypeRW.Ecriture, so action is the only column
                    // given Ecriture.
                    EvConstruction += delegate(object sender, EventArgsConstruction e)
                    {
                        e.Parent.Comportement.ForceAll(TypeRW.Lecture);
                        e.Parent.Comportement.Force(TypeRW.Read, new string[] { "no_mvtmagasin"});
                        e.Parent.Comportement.Force(TypeRW.Ecriture, new string[] { "action" });
                    };


                    EvAddNewClassTable += delegate(object sender, EventArgsAddNewClassTable e)
                    {
                        // Champs must be an object array ordered no_mvtmagasin, no_magasin,
                        // action; with fewer than three elements the indexing throws.
                        e.ClassTable["no_mvtmagasin"] = ((Object[])e.Champs)[0];
                        e.ClassTable["no_magasin"] = ((Object[])e.Champs)[1];
                        e.ClassTable["action"] = ((Object[])e.Champs)[2];
                    };
                }
            }
            #endregion TRefTable
        }
        #endregion Action



        #region TRefTable
        // Classe pour la gestion de la table mvtent
        private class Ref_MvtEnt : TRefTable
        {

            public Ref_MvtEnt(long no_collection)
                : base("mvtent")
            {
                #region Evenements

                // Each mvtent row gets child tables for mvtmagasin (carrying the collection),
                // mvtcde and mvtrec. Defaults are set through SetLecture, while no_collection is
                // assigned directly.
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_MvtMagasin(no_collection));
                    new TClassTables(e.Parent, new Ref_MvtCde());
                    new TClassTables(e.Parent, new Ref_MvtRec());
                    e.Parent.SetLecture("libelle", "");
                    e.Parent.SetLecture("textinfo", "");
                    e.Parent.SetLecture("frais", 0M);
                    e.Parent.SetLecture("coef_pa", 1M);
                    e.Parent.SetLecture("parite", 1M);
                    e.Parent.SetLecture("multi", false);
                    e.Parent.SetLecture("tarification", 0);
                    e.Parent["no_collection"] = no_collection;
                    e.Parent.SetLecture("autocoef", false);
                };
                #endregion Evenements
            }

        }
        #endregion

        #region Ref_MvtCde
        // Classe pour la gestion de la table mvtcde
        private class Ref_MvtCde : TRefTable
        {

            public Ref_MvtCde()
                : base("mvtcde")
            {
                #region Evenements

                // No child tables or defaults are set, so the table is used with its columns as
                // they are.
                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                };
                #endregion Evenements
            }

        }
        #endregion

        #region Ref_MvtRec
        // Classe pour la gestion de la table mvtrec
        private class Ref_MvtRec : TRefTable
        {

            public Ref_MvtRec()
                : base("mvtrec")
            {
                #region Evenements

                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                };
                #endregion Evenements
            }

        }
        #endregion Ref_MvtRec

        #region Ref_MvtMagasin
        // Classe pour la gestion de la table mvtmagasin
        private class Ref_MvtMagasin : TRefTable
        {

            public Ref_MvtMagasin(long no_collection)
                : base("mvtmagasin")
            {
                #region Evenements

                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // Each mvtmagasin row gets mvtlig children built with TypeRW.Write, default
                    // values, and code_ent computed by AutoCode from no_collection and typeent.
                    new TClassTables(e.Parent, new Ref_MvtLig(TypeRW.Write));
                    e.Parent["no_collection"] = no_collection;
                    e.Parent.SetLecture("flag", 0);
                    e.Parent.SetLecture("maj", 0);
                    e.Parent.SetLecture("annulation", false);
                    e.Parent.SetLecture("anciencode", "");
                    e.Parent.SetLecture("tag", "");
                    e.Parent.SetLecture("sens", 0);
                    e.Parent.SetLecture("action", false);
                    e.Parent.SetLecture("coef_pa", 1M);
                    e.Parent.AddAutoCalcul(new AutoCode("code_ent", "no_collection", "typeent", ""));
                };
                #endregion Evenements
            }

        }
        #endregion Ref_MvtMagasin

        #region Ref_MvtMagasinLien
        // Classe pour la gestion de la table mvtmagasinlien
        private class Ref_MvtMagasinLien : TRefTable
        {

            public Ref_MvtMagasinLien()
                : base("mvtmagasinlien")
            {
                // Writes for this table use TypeInsWrite.MAJ; tag defaults to an empty string on
                // construction.
                TypeInsWrite = TypeInsWrite.MAJ;
                #region Evenements

                EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    e.Parent.SetLecture("tag", "");
                };
                #endregion Evenements
            }

        }
        #endregion Ref_MvtMagasinLien


    }

    #endregion Entête MVT
}

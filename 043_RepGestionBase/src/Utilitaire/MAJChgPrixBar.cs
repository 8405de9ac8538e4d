/*
 * Applies one stored price-change file (an entprixbar header and its prixcode barcode rows) to the
 * database. SetParams takes the header number and an optional forcing flag. Run reads the header
 * into a template, then reads the barcode rows joined to articles, taxes and parities, and the row
 * callback files each size under its store and model criterion in _EntetesCB. Each store group
 * tied to a sale gets its new prices written to soldeprix; any other group becomes an entry
 * voucher (entmvt) with lines, purchase plans, detail rows and article price updates. Processed
 * groups mark their prixcode rows with the new price and the header with maj 2, sending
 * instructions in blocks, and the log is written in a last operation whose error level is put on
 * the returned tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using TemplateObjet;
using TemplateObjet.API;
using RepGestionSQL;
using RepCommon;
using RepGestionBase.Replication;
using IOLicence;
using LoadResources;

namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Run depends on SetParams having set _NoEntPrixBar and _ForceMaj first. Inside Run, the
    /// header reader must fill _EnteteCB before the barcode reader copies it into each store group.
    /// </summary>
    public class MAJChgPrixBar : MAJGeneric
    {
        /// <summary>
        /// Instruction count at which a pending block is executed and restarted, so a large file
        /// goes to the database in several operations instead of one.
        /// </summary>
        private const int _LignesBlocInstructions = 10;
        private LogWriter _LogWriter;
        /// <summary>
        /// When true, the barcode query drops its maj filter and reads prixcode rows at any maj
        /// value, not only those marked CB or DejaMaj.
        /// </summary>
        private bool _ForceMaj;
        /// <summary>
        /// Header template filled by readerEnt_DatasTraitment; each store group receives a copy of
        /// it with its own No_Magasin and Lignes.
        /// </summary>
        private EnteteCB _EnteteCB;
        /// <summary>
        /// Header number reduced to digits by SetParams and placed directly into the SQL text built
        /// in Run.
        /// </summary>
        private string _NoEntPrixBar = "";
        /// <summary>
        /// Store groups keyed by no_magasin, built while reading barcode rows; one header can yield
        /// several groups when it has no store and the article join matches the article in every
        /// store.
        /// </summary>
        private Dictionary<string, EnteteCB> _EntetesCB = new Dictionary<string,EnteteCB>();
        
        /// <summary>
        /// Being a struct, a value read from _EntetesCB[key] is a copy; only Lignes, a reference,
        /// is shared, which is why lines can be added through the dictionary indexer without
        /// storing the struct back.
        /// </summary>
        private struct EnteteCB
        {
            public DateTime Date;
            public string No_Collection;
            public string No_SoldeEntete;
            public string No_Magasin;
            public string Libelle;
            /// <summary>
            /// Markdown index used to build the soldeprix column names, e.g. 2 gives pvs2 and p2.
            /// </summary>
            public int NDemarque;
            /// <summary>
            /// Lines keyed by no_critmod.
            /// </summary>
            public Dictionary<string, _lLigneReception> Lignes;
        }
        /// <summary>
        /// Sizes of one model criterion within one store; Tailles keeps first-seen order while
        /// _DicTaille indexes the same entries by article number.
        /// </summary>
        private class _lLigneReception
        {
            public bool PM;
            public string No_Critmod;
            public List<_lDetailReception> Tailles = new List<_lDetailReception>();
            private Dictionary<string, _lDetailReception> _DicTaille = new Dictionary<string, _lDetailReception>();

            /// <summary>
            /// A second row for an article already held keeps the first entry and only overwrites
            /// its PV, so the last row read sets the price; e.g. rows for one article at 40 then 35
            /// leave a single size at 35.
            /// </summary>
            public void Add(_lDetailReception DetailToAdd)
            {
                if (!_DicTaille.ContainsKey(DetailToAdd.No_Art))
                {
                   _DicTaille.Add(DetailToAdd.No_Art, DetailToAdd);
                    Tailles.Add(DetailToAdd);
                }
                else    // c'est une taille double dans la même réception...!
                {
                   _DicTaille[DetailToAdd.No_Art].PV = DetailToAdd.PV;
                }
            }
        }
        /// <summary>
        /// One size as read from the barcode query: the prixcode row to mark, the article's stock
        /// and purchase prices, the new price PV, the current article price PVA and two tax
        /// multipliers.
        /// </summary>
        private class _lDetailReception
        {
            public String No_Art;
            public String No_Taille;
            public string No_PrixCode;

            public int QteStock;
            public decimal PA;
            public decimal PA_HC;
            public decimal PV;
            /// <summary>
            /// Multipliers from the query, 1 + rate: a 0.2 rate gives 1.2 and a missing rate gives
            /// 1.
            /// </summary>
            public decimal Taxe1;
            public decimal Taxe2;
            /// <summary>
            /// Current sale price of the article (a.pva); the sale path compares it with PV to get
            /// the markdown rate.
            /// </summary>
            public decimal PVA;

            public _lDetailReception(String No_Art, decimal PV)
            {
                this.No_Art = No_Art;
                this.PV = PV;
            }

            /// <summary>
            /// Only PV is taken from the other detail; a detail for a different article is refused
            /// with an ArgumentException.
            /// </summary>
            public void Add(_lDetailReception OtherDetail)
            {
                if (this.No_Art != OtherDetail.No_Art)
                    throw new ArgumentException("void Add(_lDetailReception OtherDetail)");

                this.PV = OtherDetail.PV;
            }
        }
        public MAJChgPrixBar()
        {
        }
        /// <summary>
        /// Args is split at the first space only, so everything after it is the option, compared
        /// case-insensitively; e.g. "0042 ON" gives header "42" with forcing on, while "42" alone
        /// leaves forcing off. The Int64 round trip drops leading zeros and throws on a first part
        /// that is not a number.
        /// </summary>
        protected override void SetParams(string Args)
        {
           string[] Arg = Args.Split(new char[] { ' ' }, 2);

            //on gère l'argument optionnel du forçage!
            if (Arg.Length > 1 && Arg[1].ToLower() == "on")
            {
                _ForceMaj = true;
            }
            else
            {
                _ForceMaj = false;
            }
            _NoEntPrixBar = Convert.ToString(Convert.ToInt64(Arg[0]));
        }
        /// <summary>
        /// Only the development-admin right is required.
        /// </summary>
        public override CSTRights[] NeedRights()
        {
            return new CSTRights[] { CSTRights.CstExpressDroitDevAdmin };
        }

        public override string GetTraitmentName()
        {
            return LoadPack.Translate("Mise à jour de fichier de changement de prix");
        }

        /// <summary>
        /// Writes nothing unless at least one store group holds a size, but the log operation at
        /// the end runs in either case and supplies the returned values.
        /// </summary>
        protected override RepGestionBase.Replication.NoReturns Run()
        {
            // Created first because the reader callbacks below add their information and warnings
            // to it.
            _LogWriter = new LogWriter(LoadPack.Translate("Mise à jour du fichier de changement de prix"), TypeLogApplicatif.InvTra, _Environment.Daemon.SqlPool.BaseSchema);
            _LogWriter.DateTime = DateTime.Now;

            #region Récupération des entêtes des cb
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT e.date AS e_date, e.no_magasin AS e_no_magasin, e.no_collection AS e_no_collection, e.libelle AS e_libelle, ");
            // Filtered on the single header number; if several rows matched, the callback would
            // keep the last one.
            sb.Append("e.flag AS e_flag, e.no_soldeentete AS e_no_soldeentete, '', e.ndemarque AS e_ndemarque ");
            sb.Append("FROM entprixbar AS e LEFT JOIN magasin AS m ON (e.no_magasin = m.no_magasin) ");
            sb.AppendFormat("WHERE e.no_entprixbar = '{0}'", _NoEntPrixBar);

            SQLDirectReader readerEnt = new SQLDirectReader(_SqlConnection, sb.ToString());
            readerEnt.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readerEnt_DatasTraitment);
            readerEnt.Execute();
            #endregion

            #region Récupreration des détail des cb
            //boucle pour les codes a-barres
            StringBuilder sb2 = new StringBuilder();
            // One row per prixcode row and matching article, carrying everything both paths need,
            // so later steps query the database again only for sale articles and missing articles.
            sb2.Append("SELECT p.no_prixcode AS p_no_prixcode, p.code AS p_code, p.pv AS p_pv, p.maj AS p_maj, c.code AS c_code, cc.no_critmod AS cc_no_critmod, ");
            sb2.Append("cc.no_libtaille AS cc_no_libtaille, mag.no_magasin AS mag_no_magasin, mag.code_magasin AS mag_code_magasin, ");
            sb2.Append("a.no_article AS a_no_article, a.stock AS a_stock, a.pa AS a_pa, a.pa_hc AS a_pa_hc, a.pva AS pt_pv, lfm.no_fournisseur AS lfm_no_fournisseur, crit.pm AS crit_pm, ");
            sb2.Append("COALESCE(tt1.taux,0)+1 AS taxe1, COALESCE(tt2.taux,0)+1 AS taxe2, par1.parite AS par1_parite, par1.flag AS par1_flag, par2.parite AS par2_parite, par2.flag AS par2_flag ");
            sb2.Append("FROM prixcode AS p ");
            sb2.Append("LEFT JOIN entprixbar AS entt ON (entt.no_entprixbar = p.no_entprixbar) ");
            // Only codes meeting ConditionCode's article condition join; a row without one keeps a
            // null c_code and is logged and skipped by the callback.
            sb2.AppendFormat("LEFT JOIN code AS c ON (c.code = p.code AND {0}) ", ConditionCode.RetourWhereArticle("c"));
            sb2.Append("LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code) ");
            // Articles of the code's model criterion and size in the header's store; a header
            // without store matches the article in every store, one row per store.
            sb2.Append("LEFT JOIN article AS a ON (a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND (entt.no_magasin = a.no_magasin or entt.no_magasin is null)) ");
            sb2.Append("LEFT JOIN critmod AS crit ON (cc.no_critmod = crit.no_critmod) ");
            sb2.Append("LEFT JOIN modele AS mod ON (crit.no_modele = mod.no_modele) ");
            sb2.Append("LEFT JOIN magasin AS mag ON (a.no_magasin = mag.no_magasin) ");
            sb2.Append("LEFT JOIN marque AS marq ON (marq.no_marque = mod.no_marque) ");
            sb2.Append("LEFT JOIN lienfourmarque AS lfm ON (lfm.no_marque = marq.no_marque) ");
            //les taxes
            sb2.Append("LEFT JOIN taxe AS tax1 ON (mod.no_groupe_taxe = tax1.no_groupe_taxe AND mag.no_pays = tax1.no_pays AND tax1.ordre = 1) ");
            // The rate kept is the one with the latest date on or before the header date among
            // non-quarantined rates; COALESCE(...)+1 turns it into the multiplier stored in Taxe1
            // and Taxe2.
            sb2.Append("LEFT JOIN tauxtaxe AS tt1 ON (tt1.no_taxe = tax1.no_taxe AND ");
            sb2.AppendFormat("tt1.date IN (SELECT MAX(ttx1.date) FROM tauxtaxe AS ttx1 WHERE ttx1.date <= entt.date AND ttx1.no_taxe = tax1.no_taxe AND ttx1.quarantaine = '{0}')) ", (int)EDegatige.Normal);
            sb2.Append("LEFT JOIN taxe AS tax2 ON (mod.no_groupe_taxe = tax2.no_groupe_taxe AND mag.no_pays = tax2.no_pays AND tax2.ordre = 10) ");
            sb2.Append("LEFT JOIN tauxtaxe AS tt2 ON (tt2.no_taxe = tax2.no_taxe AND ");
            sb2.AppendFormat("tt2.date IN (SELECT MAX(ttx2.date) FROM tauxtaxe AS ttx2 WHERE ttx2.date <= entt.date AND ttx2.no_taxe = tax2.no_taxe AND ttx2.quarantaine = '{0}')) ", (int)EDegatige.Normal);
            //les parités
            sb2.Append("LEFT JOIN parites AS par1 ON (mag.no_monnaies = par1.no_monnaies AND par1.date_debut < entt.date AND par1.date_fin > entt.date) ");
            sb2.Append("LEFT JOIN parites AS par2 ON (mag.no_double_monnaie = par2.no_monnaies AND par2.date_debut < entt.date AND par2.date_fin > entt.date) ");
            //les conditions
            sb2.AppendFormat("WHERE p.no_entprixbar = '{0}' AND p.quarantaine = '{1}' ", (_NoEntPrixBar), (int)EDegatige.Normal);
            // Without forcing, only rows whose maj is CB or DejaMaj are read, so rows at any other
            // state are left alone.
            if (_ForceMaj == false)
            { sb2.AppendFormat("AND (p.maj = '{0}' OR p.maj = '{1}') ", (int)EMajChgPrixBar.MajPrixBarCB.CB, (int)EMajChgPrixBar.MajPrixBarCB.DejaMaj); }        
            // Sorted by model criterion then size, so a model's rows arrive together and sizes
            // enter Tailles in size order.
            sb2.Append("ORDER BY cc.no_critmod, cc.no_libtaille");
            SQLDirectReader readerCodes = new SQLDirectReader(_SqlConnection, sb2.ToString());
            readerCodes.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readerCodes_DatasTraitment);
            readerCodes.Execute();
            #endregion

            // Set when any store group holds at least one size; otherwise the update part is
            // skipped and only the log is written.
            bool NaDataTaille = false;
            foreach (EnteteCB itEnteteCB in _EntetesCB.Values)
            {
                foreach (_lLigneReception itLigneCB in itEnteteCB.Lignes.Values)
                {
                    if (itLigneCB.Tailles.Count > 0)
                    {
                        NaDataTaille = true;
                        // The break leaves only the inner loop; the outer loop keeps scanning,
                        // which does not change the result.
                        break;
                    }
                }
            }

            if (NaDataTaille)
            {
                foreach (EnteteCB ecb in _EntetesCB.Values)
                {
                    // A group whose header is tied to a sale updates sale prices; any other group
                    // creates an entry voucher.
                    if (ecb.No_SoldeEntete != null && ecb.No_SoldeEntete != "")
                    {
                        //La réception est associée à un solde

                        //on récupère le soldemagasin s'il existe
                        string No_SoldeMagasin = "";
                        // Both numbers go into the SQL unquoted; when several rows match, the last
                        // one read is kept.
                        SQLDirectReader readerSoldeMag = new SQLDirectReader(_SqlConnection, String.Format("SELECT no_soldemagasin FROM soldemagasin WHERE no_soldeentete = {0} AND no_magasin = {1}", ecb.No_SoldeEntete, ecb.No_Magasin));
                        readerSoldeMag.DatasTraitment += (Sender, Data) =>
                            {
                                while (Data.DataReader.Read())
                                    No_SoldeMagasin = Data.DataReader.GetString(0);
                            };
                        readerSoldeMag.Execute(_MAJTraitment);
                        // Without a soldemagasin row for this sale and store, nothing at all is
                        // written for the group, neither prices nor the header's maj.
                        if (No_SoldeMagasin != "")   //On peut aller chercher les articles soldés
                        {
                            //création de l'opération de MAJ des codes a barres
                            Instructions Inst = new Instructions();
                            foreach (_lLigneReception ligneCB in ecb.Lignes.Values)
                            {
                                if (ligneCB.Tailles.Count > 0)
                                {
                                    foreach (_lDetailReception DetCB in ligneCB.Tailles)
                                    {
                                        // Marks the barcode row updated and stores its new price.
                                        InstructionUpdate UpdPrixBar = new InstructionUpdate("prixcode", new Field[] { new Field("maj", (int)EMajChgPrixBar.MajPrixBarCB.MajOK), new Field("pv", DetCB.PV) }, DetCB.No_PrixCode);
                                        Inst.Add(UpdPrixBar);

                                        //création de l'instruction de MAJ des prix soldés correspondants
                                        //On sélectionne les articles parfaitement identiques au code a barres (Puisque la gestion se fait au niveau du code barres et pas de l'article
                                        StringBuilder sbArticleIdentique = new StringBuilder();
                                        sbArticleIdentique.Append("SELECT no_article ");
                                        sbArticleIdentique.Append("FROM article AS a ");
                                        // Articles in the same store and model criterion whose
                                        // current price equals this size's PVA all receive the
                                        // sale price.
                                        sbArticleIdentique.AppendFormat("WHERE a.no_magasin = {0} AND a.no_critmod = {1} AND a.pva = '{2}'", ecb.No_Magasin, ligneCB.No_Critmod, StringSQL.FormatSQLDecimal(DetCB.PVA));

                                        List<string> LastArtirlcles = new List<string>();
                                        SQLDirectReader readerArticleIdentique = new SQLDirectReader(_SqlConnection, sbArticleIdentique.ToString());
                                        readerArticleIdentique.DatasTraitment += (Sender, Data) =>
                                        {
                                            while (Data.DataReader.Read())
                                                LastArtirlcles.Add(Data.DataReader.GetString(0));
                                        };
                                        readerArticleIdentique.Execute(_MAJTraitment);
                                        // The barcode's own article is added when the query did
                                        // not return it, e.g. when its pva no longer equals PVA.
                                        if(!LastArtirlcles.Contains(DetCB.No_Art)) LastArtirlcles.Add(DetCB.No_Art);

                                        // One soldeprix write per matched article, keyed on
                                        // no_article and no_soldemagasin.
                                        foreach (String NoArt in LastArtirlcles)
                                        {
                                            // pvs{n} receives PV and p{n} the markdown rate
                                            // rounded to whole percent: PV 67.5 and PVA 100 give 1
                                            // - 0.675 = 0.325, 32.5 rounds (Math.Round defaults to
                                            // banker's rounding) to 32, stored as 0.32. A PVA of 0
                                            // stores 0 instead of dividing by zero.
                                            InstInsToUpdate InstMAJSolde = new InstInsToUpdate("soldeprix", new string[] { "no_article", "no_soldemagasin" },
                                                                                    new Field(String.Format("pvs{0}", ecb.NDemarque), DetCB.PV),
                                                                                    new Field(String.Format("p{0}", ecb.NDemarque), DetCB.PVA != 0 ? Math.Round((1 - (DetCB.PV / DetCB.PVA)) * 100, 0) / 100 : 0),
                                                                                    new Field("no_article", NoArt),
                                                                                    new Field("no_soldemagasin", No_SoldeMagasin));
                                            Inst.Add(InstMAJSolde);
                                        }
                                    }
                                    //exécution du blocke des instructions pour accélérer l'opération
                                    if (Inst.Count >= _LignesBlocInstructions)
                                    {
                                        // The size check runs once per line, after all its sizes,
                                        // so a block can pass 10; e.g. a line of 6 sizes, each
                                        // with one matched article, adds 6 × (1 prixcode + 1
                                        // soldeprix) = 12 instructions before executing.
                                        Operation Op = new Operation();
                                        Op.Instructions.Add(Inst);
                                        Op.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);
                                        // Inst is reused after clearing, so the next lines start a
                                        // new block.
                                        Inst.Clear();
                                    }
                                }
                            }
                            // The header mark goes into the final block with the last price
                            // instructions.
                            InstUpdateNoInterne InstMAJEntPrixBar = new InstUpdateNoInterne("entprixbar", new Field[] { new Field("maj", 2) }, _NoEntPrixBar);
                            Inst.Add(InstMAJEntPrixBar);
                            //exécution des instructions
                            if (Inst.Count > 0)
                            {
                                // Count is at least one here because the header update was just
                                // added.
                                Operation Op = new Operation();
                                Op.Instructions.Add(Inst);
                                Op.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);
                                Inst.Clear();
                            }
                        }

                    }
                    else//gestion des entrées PO ici!
                    {
                        //création du bon d'entrée
                        InstructionInsert InstGenentmvt = new InstructionInsert("entmvt",
                            new Field[]{
                                new Field("no_collection", ecb.No_Collection),
                                new Field("no_magasin", ecb.No_Magasin),
                                new Field("libelle", ecb.Libelle),
                                new Field("date_ent", ecb.Date),
                                new Field("flag_type", 256),
                                new Field("maj", -1)}
                            , new AutoCode("code_ent", "no_collection", "", ""), new AutoMulti("entmulti"));

                        // The voucher header runs on its own first, because every line below needs
                        // the no_entmvt it returns.
                        Operation OpEntMvt = new Operation();
                        OpEntMvt.Instructions.Add(InstGenentmvt);
                        string No_EntMvt = OpEntMvt.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection).ReturnNo_Interne("entmvt");

                        // The generated code is read back only to write a readable voucher number
                        // to the log.
                        string sql = string.Format("SELECT code_ent FROM entmvt WHERE no_entmvt = '{0}'", No_EntMvt);
                        SQLDirectReader getNoBon = new SQLDirectReader(_SqlConnection, sql);
                        getNoBon.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(getNoBon_DatasTraitment);
                        getNoBon.Execute(_MAJTraitment);
                        // getNoBon_DatasTraitment leaves the code in ContextReturnData; PCode
                        // formats it with the user's parameters before logging.
                        string strNumero = ProcedureFormatage.PCode(_Environment.UserParams, null, Convert.ToString(getNoBon.ContextReturnData));
                        _LogWriter.Add(LoadPack.StringFormat("Bon n° {0} créé.", strNumero), Typeligne.Information);

                        #region Création des lignes du bon d'entrée

                        // A fresh operation collects the prixcode updates and the line inserts; it
                        // is executed and replaced each time it reaches the block size.
                        OpEntMvt = new Operation();
                        foreach (_lLigneReception ligneCB in ecb.Lignes.Values)
                        {
                            //instruction de création de la ligne
                            InstructionInsert InstGenligmvt =
                                new InstructionInsert("ligmvt",
                                   new Field[]{
                                      new Field("no_entmvt", No_EntMvt),
                                      new Field("no_critmod", ligneCB.No_Critmod)
                                  }, new AutoCode("code_ligne", "no_entmvt", "", ""), new AutoMulti("ligmulti"));

                            //instruction de création du plan d'achat
                            
                            List<InstPlantAchat.NiveauTaille> Qtes = new List<InstPlantAchat.NiveauTaille>();
                            // Each size becomes a plan level with its stock as quantity.
                            foreach (_lDetailReception detCB in ligneCB.Tailles)
                            {
                                InstPlantAchat.NiveauTaille Qte =new InstPlantAchat.NiveauTaille();
                                Qte.No_LibTaille = detCB.No_Taille;
                                Qte.Qte = detCB.QteStock;
                                // The plan holds the value (quantity × unit price), as in the other plans.
                                Qte.PA = detCB.QteStock * detCB.PA;

                                // A size with zero quantity and zero value is left out; e.g.
                                // QteStock 3 at PA 12.50 gives a value of 37.50 and is kept.
                                if (Qte.Qte != 0 || Qte.PA != 0)
                                    Qtes.Add(Qte);
                            }
                            // The plan is attached only when a size remains: it becomes a child
                            // instruction of the line and its id is added to the line's Liens.
                            if (Qtes.Count != 0)
                            {
                                GenPlan pa = new GenPlan(
                                new Field[]{
                                new Field("no_magasin", ecb.No_Magasin),
                                new Field("no_critmod", ligneCB.No_Critmod),
                                new Field("no_collection", ecb.No_Collection),
                                new Field("date", ecb.Date)},
                                 Qtes,
                                InstPlantAchat.TypeMouvement.Mvt
                                );
                                InstGenligmvt.Liens.Add(pa.IdInsttruction);
                                InstGenligmvt.Instructions.Add(pa);
                            }

                            //créations des instructions de MAJ du prix, les Update du prixcode etc
                            if (ligneCB.Tailles.Count > 0)
                            {
                                decimal PA_HC = 0;
                                decimal PA = 0;
                                decimal PV = 0;

                                //création de l'instruction d'insertion du détail
                                foreach (_lDetailReception detCB in ligneCB.Tailles)
                                {
                                    //Instruction d'update du prixcode
                                    InstructionUpdate UpdPrixBar = new InstructionUpdate("prixcode", new Field[] { new Field("maj", (int)EMajChgPrixBar.MajPrixBarCB.MajOK) ,new Field("pv", detCB.PV) }, detCB.No_PrixCode);
                                    // prixcode updates go straight into the operation beside the
                                    // line rather than under it, and count toward the block size.
                                    OpEntMvt.Instructions.Add(UpdPrixBar);

                                    // One detmvt row per size with the article's stock as
                                    // delivered quantity, its purchase prices, the new price and
                                    // both tax multipliers; second-currency prices are 0.
                                    InstructionInsert InstDetMvt =
                                        new InstructionInsert("detmvt",
                                                new Field("no_article", detCB.No_Art),
                                                new Field("qt_liv", detCB.QteStock),
                                                new Field("pa", detCB.PA),
                                                new Field("pa_hc", detCB.PA_HC),
                                                new Field("pa2", 0),
                                                new Field("pa_hc2", 0),
                                                new Field("pv", detCB.PV),
                                                new Field("pv2", 0),
                                                new Field("taxe1", detCB.Taxe1),
                                                new Field("taxe2", detCB.Taxe2)
                                            );

                                    //important pour les instructions d'MAJ prix sur articles
                                    PA_HC = detCB.PA_HC;
                                    // After the loop these hold the last size in Tailles, i.e. the
                                    // last in query order.
                                    PA = detCB.PA;
                                    PV = detCB.PV;

                                    InstGenligmvt.Instructions.Add(InstDetMvt);

                                    //mise a jour des prix sur articles
                                    InstructionUpdate InstArtUpdate = new InstructionUpdate("article",
                                                                                            new Field[] {
                                                                                            new Field("pa", detCB.PA),
                                                                                            new Field("pa_hc", detCB.PA_HC),
                                                                                            new Field("pva", detCB.PV) },
                                                                                            detCB.No_Art);
                                    // Each article of the line also gets its purchase prices
                                    // copied and its pva set to the new price.
                                    InstGenligmvt.Instructions.Add(InstArtUpdate);
                                }

                                // s'il s'agit d'un modèle de type PM, la MAJ des prix d u modèle ne se fera pas!
                                if (!ligneCB.PM)
                                {
                                    //Création de l'instruction de MAJ du prix de l'article ou du modèle
                                    InstMajPrix InstPrixArt = new InstMajPrix(ligneCB.No_Critmod, ecb.No_Magasin, PA_HC, PA, PV, Tarification.Normal);
                                    InstGenligmvt.Instructions.Add(InstPrixArt);
                                }
                                //création de l'opération
                                OpEntMvt.Instructions.Add(InstGenligmvt);
                                //création d'une opération par bloc d'instructions pour accélérer le traitement
                                if (OpEntMvt.Instructions.Count >= _LignesBlocInstructions)
                                {
                                    // Counted in top-level instructions, one prixcode update per
                                    // size plus one per line; e.g. a line of 9 sizes alone reaches
                                    // 10 and triggers execution.
                                    OpEntMvt.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);
                                    OpEntMvt = new Operation();
                                }
                            }
                            
                        }

                        //Créations des instructions de mise a jour des objets en fin d'exécution
                        InstUpdateNoInterne InstMAJentmvtMAJ = new InstUpdateNoInterne("entmvt", new Field[] { new Field("maj", 2) }, No_EntMvt);
                        InstUpdateNoInterne InstMAJentprixbarMAJ = new InstUpdateNoInterne("entprixbar", new Field[] { new Field("maj", 2) }, _NoEntPrixBar);

                        OpEntMvt.Instructions.Add(InstMAJentmvtMAJ);
                        OpEntMvt.Instructions.Add(InstMAJentprixbarMAJ);
                        if (OpEntMvt.Instructions.Count > 0)
                            OpEntMvt.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);

                        #endregion
                    }
                }

                _LogWriter.Add(LoadPack.Translate("Mise à jour terminée"), Typeligne.Information);
            }
            // The log goes in its own operation whether or not anything was updated.
            Operation OpLogger = new Operation();
            OpLogger.Instructions.Add(_LogWriter.InstructionsWrite());
            // The log operation's returns are what Run returns; the tag carries the log's error
            // level back to the caller.
            RepGestionBase.Replication.NoReturns Retours = OpLogger.TraitementOperation(_MAJTraitment, _Environment, _SqlConnection);

            //Distribution du tag sur le client?!
            Retours.ReturnNoReturn("logapplicatif").Tag = _LogWriter.NiveauErreur;

            return Retours;
        }
        /// <summary>
        /// Keeps the last code read in ContextReturnData for Run to format.
        /// </summary>
        private void getNoBon_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                Reader.ContextReturnData = SqlDataResult.DataReader.GetString(0);
            }

        }

        /// <summary>
        /// Looks for an article of the same model criterion and size, in any store, and returns an
        /// article insert copying its purchase prices for the given store, or null when none
        /// exists. The three arguments reach the callback through ContextDatas in this order.
        /// </summary>
        private InstructionInsert InstCreateArticle(string no_critmod, string no_magasin, _lDetailReception detail)
        {
            StringBuilder req = new StringBuilder();
            req.Append("SELECT a.premier_pa, a.pa_hc, a.pa, a.pamp FROM article AS a ");
            req.AppendFormat("WHERE no_critmod = '{0}' AND no_libtaille = '{1}' ", no_critmod, detail.No_Taille);

            // Reads through the pool rather than _SqlConnection, which the running barcode query
            // is still reading.
            SQLDirectReader Reader = new SQLDirectReader(_Environment.Daemon.SqlPool, req.ToString());
            Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(createArt_DatasTraitment);
            Reader.Execute(no_critmod, no_magasin, detail);

            return (InstructionInsert)Reader.ContextReturnData;
        }

        /// <summary>
        /// Only the first row is used; with no row Inst stays null and the caller falls back to a
        /// plain InstArticle.
        /// </summary>
        private void createArt_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            InstructionInsert Inst = null;
            string No_CritMod = Convert.ToString(((object[])Reader.ContextDatas)[0]);
            string No_Mag = Convert.ToString(((object[])Reader.ContextDatas)[1]);
            _lDetailReception Detail = (_lDetailReception)((object[])Reader.ContextDatas)[2];

            if (SqlDataResult.DataReader.Read())
            {
                decimal Premier_PA = SqlDataResult.DataReader.GetDecimal(0);
                decimal PA_HC = SqlDataResult.DataReader.GetDecimal(1);
                decimal PA = SqlDataResult.DataReader.GetDecimal(2);
                decimal PAMP = SqlDataResult.DataReader.GetDecimal(3);

                Inst = new InstArticle(
                    new Field("no_critmod", No_CritMod),
                    new Field("no_magasin", No_Mag),
                    new Field("no_libtaille", Detail.No_Taille),
                    new Field("premier_pa", Premier_PA),
                    new Field("pa_hc", PA_HC),
                    new Field("pa", PA),
                    new Field("pamp", PAMP));

                // No_Art is cleared here; readerCodes_DatasTraitment sets it from the insert's
                // returned number once the insert has run.
                Detail.No_Art = "";
            }
            Reader.ContextReturnData = Inst;
        }


        /// <summary>
        /// Fills the header template; with several rows the last one wins. No_Magasin set here is
        /// replaced in each store group's copy.
        /// </summary>
        private void readerEnt_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();

                string Libelle = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_libelle"));
                _EnteteCB.Date = SqlDataResult.DataReader.GetDateTime(SqlDataResult.DataReader.GetOrdinal("e_date"));
                _EnteteCB.No_Magasin = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_magasin"));
                // A null collection falls back to the user's default collection.
                if (SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_collection")) == null)
                    _EnteteCB.No_Collection = _Environment.UserParams.Comportement.CollectionDefaut.ToString();
                else
                    _EnteteCB.No_Collection = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_collection"));
                _EnteteCB.Libelle = Libelle;
                _EnteteCB.No_SoldeEntete = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("e_no_soldeentete"));
                _EnteteCB.NDemarque = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("e_ndemarque"));
                _LogWriter.Add(LoadPack.StringFormat("Mise à jour du fichier «{0}»...", Libelle), Typeligne.Information);
            }
        }
        /// <summary>
        /// Turns each barcode row into a size filed under its store and model criterion. A row with
        /// no store or with no known code is only logged; a row without article is logged and a
        /// missing article is created before filing.
        /// </summary>
        private void readerCodes_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            _lLigneReception Ligne = null;
            string No_Critmod_Precedent = "";
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();

                //critères de modèle aillant changé, on instantie, il faut du reste contrôler le retour 
                //puisque je souhaite gérer les taille doubles en moins de requetes
                //je selectionne donc plus beaucoup de données à la fois et je dois gérer le lien entre mes
                //données, sauvegarder les critères etc...etc...!
                string No_Critmod = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_critmod"));
                if (No_Critmod != No_Critmod_Precedent) Ligne = new _lLigneReception();

                bool CB_Inconnu = false;

                string CB = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("p_code"));
                string C_Code = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("c_code"));
                string No_Art = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_article"));
                string No_Mag = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mag_no_magasin"));
                string Code_MagAttendu = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mag_code_magasin"));


                // PM and No_Critmod are set on the current line object even for rows skipped
                // below.
                Ligne.PM = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("crit_pm"));
                Ligne.No_Critmod = No_Critmod;

                // A null article only raises CB_Inconnu; the row still goes through the store and
                // code checks.
                if (No_Art == null)
                {
                    _LogWriter.Add(LoadPack.StringFormat("Aucun article existant dans le magasin [{0}] pour le code barres «{1}»", Code_MagAttendu, CB), Typeligne.Warning);
                    CB_Inconnu = true;
                }

                if (No_Mag == null)
                {
                    _LogWriter.Add(LoadPack.StringFormat("Pas de magasin trouvé pour le code barres «{0}»", CB), Typeligne.Warning);
                }
                else if (C_Code == null)
                {
                    _LogWriter.Add(LoadPack.StringFormat("Le code barres «{0}» est inexistant dans la base", CB), Typeligne.Warning);
                }
                else
                {
                    _lDetailReception Detail;
                    //création du magasin si besoin
                    if (!_EntetesCB.ContainsKey(No_Mag))
                    {
                        // tmp is a copy of the template, so setting its store and new Lignes
                        // leaves _EnteteCB unchanged for the next store.
                        EnteteCB tmp = _EnteteCB;
                        tmp.No_Magasin = No_Mag;
                        tmp.Lignes = new Dictionary<string, _lLigneReception>();
                        _EntetesCB.Add(No_Mag, tmp);
                    }

                    // No_Art may be null here when no article matched; creation below replaces it.
                    Detail = new _lDetailReception(No_Art, SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pv")));
                    Detail.No_PrixCode = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("p_no_prixcode"));
                    Detail.No_Taille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("cc_no_libtaille"));
                    Detail.QteStock = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_stock"));
                    Detail.PA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa"));
                    Detail.PA_HC = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa_hc"));
                    Detail.PVA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("pt_pv"));

                    Parite Par1 = new Parite();
                    Parite Par2 = new Parite(SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("par1_parite")),
                                            SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("par1_flag")),
                                            SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("par2_parite")),
                                            SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("par2_flag")));

                    Detail.Taxe1 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe1"));
                    Detail.Taxe2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe2"));
                    //traitement article manquant
                    //création en fonction du code et du magasin saisi
                    if (CB_Inconnu)
                    {
                        // Without an article of the same model and size to copy, the article is
                        // created with the prices InstArticle takes from the model.
                        InstructionInsert Inst = InstCreateArticle(No_Critmod, No_Mag, Detail) ?? new InstArticle(No_Critmod, No_Mag, Detail.No_Taille); //critères en return
                        _LogWriter.Add(LoadPack.Translate("Création de l'article manquant"));


                        //Controler l'issue du traitement
                        Operation Op = new Operation();
                        Op.Instructions.Add(Inst);
                        // création de l'opération
                        IDbConnection Con = _Environment.Daemon.SqlPool.GetConnection(_MAJTraitment);
                        try
                        {
                            NoReturns Res = Op.TraitementOperation(_MAJTraitment, _Environment, Con);
                            // The new article's number from the returns becomes the size's
                            // article.
                            Detail.No_Art = Res.ReturnNo_Interne("article");
                        }
                        finally
                        {
                            _Environment.Daemon.SqlPool.Delock(Con);
                        }
                    }

                    // An existing line for this store and criterion absorbs the size, a duplicate
                    // article only updating PV; otherwise the current line object takes the size
                    // and is stored under the criterion.
                    if (_EntetesCB[No_Mag].Lignes.ContainsKey(No_Critmod))
                    {
                        _EntetesCB[No_Mag].Lignes[No_Critmod].Add(Detail);
                    }
                    else
                    {
                        Ligne.Add(Detail);
                        _EntetesCB[No_Mag].Lignes.Add(No_Critmod, Ligne);
                    }
                }
            }
        }

    }
}

/*
 * Posts the register sales of a date range for a set of stores and returns every result gathered
 * along the way. MettreAJour runs the steps in a fixed order: it loads store codes and settings,
 * links barcoded sale details to articles, and posts the details. With an automatic option it then
 * creates missing articles and corrects stock by transfer and/or adjustment, and retries the
 * details set aside. It finishes by updating customers and closing days. The helpers share the
 * date range, the register filter and the store list held in fields, plus one correction structure
 * filled while details are posted. Every step writes to one LogWriter, which is saved as the last
 * operation even after an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using RepGestionBase;
using RepGestionBase.Replication;
using logger;
using RepCommon;
using RepGestionBase.Utilitaire;
using RepGestionSQL;
using TemplateObjet;
namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Holds the state of one run. The private helpers rely on MettreAJour having already created
    /// the log writer and filled _Code_Magasin, _IN and, when registers are filtered, _WhereCaisse,
    /// so they are only meant to be called from inside it.
    /// </summary>
    public class MAJJournee
    {
        /// <summary>
        /// Code d'erreur d'exécution sql
        /// </summary>
        private const int ErreurExecutionSQL = 16777270;
        /// <summary>
        /// Etat des lignes déjà mises à jour
        /// </summary>
        private const int EtatLigneMisAJour = 2;
        /// <summary>
        /// Flag des règlements monétiques
        /// </summary>
        private const int FlagReglementMonetique = 1;
        /// <summary>
        /// Masque du type de modèle
        /// </summary>
        private const int MasqueTypeModele = 15;
        /// <summary>
        /// Type de mouvement d'ajustement
        /// </summary>
        private const int FlagTypeAjustement = 132;
        /// <summary>
        /// Etat de création de l'entête
        /// </summary>
        private const int EtatEnteteCreation = 2;

        /// <summary>
        /// Created only when ParameCaisse.OptionAuto is not Aucun and otherwise left unset. The
        /// correction branch of MettreAJour runs under the same test, and _QteVte checks for null
        /// before passing this instance to each detail instruction. All those instructions
        /// therefore refer to one shared object whose lists the later steps read.
        /// </summary>
        private InstMajDetvte.StuctureCorrection _StuctureCorrection;

        /// <summary>
        /// Paramètres
        /// </summary>
        private ParameCaisse _ParameCaisse;
        /// <summary>
        /// Environnement
        /// </summary>
        private RepEnvironment _Environment;
        /// <summary>
        /// Connexion sql
        /// </summary>
        private IDbConnection _SqlConnection;
        /// <summary>
        /// Liste des codes magasin => No_Magasin
        /// </summary>
        private Dictionary<string, int> _Code_Magasin = new Dictionary<string, int>();
        /// <summary>
        /// Fichier log
        /// </summary>
        private LogWriter _LogWriter;
        /// <summary>
        /// Liste des magasins à mettre à jour
        /// </summary>
        private string _IN = string.Empty;
        /// <summary>
        /// Filtre de la caisse
        /// </summary>
        private string _WhereCaisse = string.Empty;
        /// <summary>
        /// Numéro de collection
        /// </summary>
        private string _No_Collection = string.Empty;
        /// <summary>
        /// Gestion des quantité négative
        /// </summary>
        private bool _Negatif;
        /// <summary>
        /// Affichage des données
        /// </summary>
        private ProgressTraitment _MAJTraitment;
        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="ParameCaisse">Paramètres</param>
        /// <param name="_Environment">Environnement</param>
        /// <param name="SqlConnection">Connexion sql</param>
        public MAJJournee(ProgressTraitment MAJTraitment, RepEnvironment _Environment, IDbConnection SqlConnection, ParameCaisse ParameCaisse)
        {
            // Only stores the dependencies. Nothing is read from the database until MettreAJour
            // runs, and the same connection is then used for every query and Operation.
            this._MAJTraitment = MAJTraitment;
            this._Environment = _Environment;
            this._SqlConnection = SqlConnection;
            this._ParameCaisse = ParameCaisse;
        }

        /// <summary>
        /// Procédure de mise à jour
        /// </summary>
        public NoReturns MettreAJour()
        {
            // The log is titled with the date range and created before the try block. This lets
            // both the normal path and the exception handler write to it, and lets it be saved
            // after the main sequence whatever happened there.
            this._LogWriter = new LogWriter(LoadResources.LoadPack.StringFormat("Mise à jour des ventes du {0:d} au {1:d}", _ParameCaisse.DateDeb, _ParameCaisse.DateFin), TypeLogApplicatif.MiseAJour, this._Environment.Daemon.SqlPool.BaseSchema);
            // Collects the NoReturns of every Operation run by the steps below. It is appended to
            // the log save results at the end.
            NoReturns Results = new NoReturns();
            try
            {
                string Sql = string.Empty;
                //Liste des magasins
                IDataReader dr = null;
                // The map is cleared because Dictionary.Add throws on a key already present, which
                // a second call on the same instance would hit. It maps no_magasin (column 1) to
                // the integer code_magasin (column 0), and the helpers look it up with the
                // no_magasin strings of ListMagasin.
                this._Code_Magasin.Clear();
                // _IN is the store list formatted for a SQL IN clause. It is reused by
                // _DebitEnAttente, which checks all stores in a single query.
                this._IN = RepCommon.StringSQL.GenerationIN(this._ParameCaisse.ListMagasin);
                try
                {
                    Sql = string.Format("SELECT code_magasin, no_magasin FROM magasin WHERE no_magasin IN({0})", this._IN);
                    dr = new SQLDataReader(this._CreateCommande(Sql).ExecuteReader());
                    string MAGS = string.Empty;
                    while (dr.Read())
                    {
                        MAGS += string.Format(", [(MAG {0})]", dr.GetInt32(0));
                        this._Code_Magasin.Add(dr.GetString(1), dr.GetInt32(0));
                    }
                    // Each code is added with a leading ", " and the first two characters are cut
                    // afterwards. For example, codes 3 and 7 give "[(MAG 3)], [(MAG 7)]". Nothing
                    // is logged when the query returns no store.
                    if (MAGS.Length > 0)
                    {
                        MAGS = MAGS.Substring(2);
                        this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour de(s) magasin(s) : {0}", MAGS));
                    }
                }
                catch (Exception ex)
                {
                    // A failure of the store query ends the whole run through the outer catch,
                    // with the SQL text attached to the wrapped error.
                    throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
                }
                finally
                {
                    // The reader is closed in finally so it is not left open on the shared
                    // connection, which every following command uses.
                    if (dr != null)
                        dr.Close();
                    dr = null;
                }

                // The filter is appended to every per-store date-range query of the helpers.
                // _CreateCommande binds @caisse_deb and @caisse_fin under the same AllCaisse test,
                // so the placeholders always get their values.
                if (!this._ParameCaisse.AllCaisse)
                {
                    this._WhereCaisse = " AND e.caisse >= @caisse_deb AND e.caisse <= @caisse_fin";
                    this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour de la caisse {0} à la caisse {1}", this._ParameCaisse.CaisseDeb, this._ParameCaisse.CaisseFin), Typeligne.Log);
                }
                else
                {
                    this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour de toutes les caisses"), Typeligne.Log);
                }

                // The correction structure carries the sub-family and the return setting to every
                // sale-detail instruction built in _QteVte.
                if (this._ParameCaisse.OptionAuto != ParameCaisse.TOptionAuto.Aucun)
                {
                    this._StuctureCorrection = new InstMajDetvte.StuctureCorrection();
                    this._StuctureCorrection.No_Sous_Famille = this._ParameCaisse.No_SousFamille;
                    this._StuctureCorrection.Retour = this._ParameCaisse.Retour;
                }

                // Reads the default collection of the environment store. Convert.ToString turns a
                // missing row or a database null into an empty string, which is logged as fatal
                // but does not stop the run. A query error is ignored and the field keeps its
                // prior value. The value goes into the adjustment headers of _Ajustement.
                try
                {
                    //No_Collection
                    IDbCommand cmd = this._SqlConnection.CreateCommand();
                    cmd.CommandText = string.Format("SELECT params_value FROM params_magasin WHERE params_key = 'collectiondefaut' AND no_magasin = '{0}'", this._Environment.NoMagasin);
                    this._No_Collection = System.Convert.ToString(cmd.ExecuteScalar());
                    if (this._No_Collection == string.Empty)
                    {
                        this._LogWriter.Add(LoadResources.LoadPack.Translate("Attention la collection par défaut n'est pas saisie"), Typeligne.Fatale);
                    }
                }
                catch
                {
                }

                // Reads the base-wide setting for negative updates. Convert.ToBoolean turns a
                // missing value into false. A value it cannot convert throws, the error is
                // ignored, and _Negatif keeps its prior value. The flag is passed to every
                // sale-detail instruction.
                try
                {
                    //Negatif
                    IDbCommand cmd = this._SqlConnection.CreateCommand();
                    cmd.CommandText = "SELECT params_value FROM params_base WHERE params_key = 'paramsmajnegatif'";
                    this._Negatif = System.Convert.ToBoolean(cmd.ExecuteScalar());
                    if (this._Negatif)
                        this._LogWriter.Add(LoadResources.LoadPack.Translate("Les mises à jour négatives sont autorisées"), Typeligne.Log);
                }
                catch
                {
                }

                // First barcode pass. Details that carry a code but no article get their article
                // and/or model filled in before the details themselves are posted further down.
                foreach (string No_Magasin in this._ParameCaisse.ListMagasin)
                {
                    //Vérification code barre
                    try
                    {
                        Instructions ListInstructions = this._VerificationCodeBarre(No_Magasin);
                        // An empty list sends nothing, so a store with no unresolved code adds no
                        // Operation.
                        if (ListInstructions.Count > 0)
                        {
                            Instructions tempInstructions = new Instructions();
                            foreach (Instruction Inst in ListInstructions)
                            {
                                tempInstructions.Add(Inst);
                                // Instructions go out in batches: a batch is sent once it reaches
                                // 21 entries, and the remainder follows after the loop. For
                                // example, 45 instructions go out as 21, 21 and 3. Each batch is
                                // its own Operation tagged with the store. The same pattern
                                // repeats in the other batched steps of this method.
                                if (tempInstructions.Count > 20)
                                {
                                    Operation Op = new Operation();
                                    Op.No_Magasins = new string[] { No_Magasin };
                                    Op.Instructions.Add(tempInstructions);
                                    // The NoReturns of each batch is merged into Results, which
                                    // ends up in the value returned to the caller.
                                    Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                                    tempInstructions.Clear();
                                }
                            }
                            if (tempInstructions.Count > 0)
                            {
                                Operation Op = new Operation();
                                Op.No_Magasins = new string[] { No_Magasin };
                                Op.Instructions.Add(tempInstructions);
                                Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                            }
                        }
                    }
                    finally
                    {
                    }
                }

                // Only logs warnings for lines in the range that carry the monetic-payment flag.
                // It builds no instruction. The posting queries exclude those same lines through
                // the flag test.
                this._DebitEnAttente();

                //Mise à jour des articles
                foreach (string No_Magasin in this._ParameCaisse.ListMagasin)
                {
                    // Posts every sale detail of the range whose maj is not at the updated state.
                    // The later correction steps read the lists of the correction structure these
                    // instructions received.
                    Instructions InstMaj = this._QteVte(No_Magasin);
                    if (InstMaj.Count > 0)
                    {
                        Instructions tempInstructions = new Instructions();
                        foreach (Instruction Inst in InstMaj)
                        {
                            tempInstructions.Add(Inst);
                            if (tempInstructions.Count > 20)
                            {
                                Operation Op = new Operation();
                                Op.No_Magasins = new string[] { No_Magasin };
                                Op.Instructions.Add(tempInstructions);
                                Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                                tempInstructions.Clear();
                            }
                        }
                        if (tempInstructions.Count > 0)
                        {
                            Operation Op = new Operation();
                            Op.No_Magasins = new string[] { No_Magasin };
                            Op.Instructions.Add(tempInstructions);
                            Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                        }
                    }
                }

                // The correction steps run only with an automatic option, which is also the only
                // case where _StuctureCorrection was created above.
                if (this._ParameCaisse.OptionAuto != ParameCaisse.TOptionAuto.Aucun)
                {
                    // Articles are created only when codes were collected as missing. The barcode
                    // check then runs again so that details can be linked to the articles just
                    // created.
                    if (this._StuctureCorrection.ListCodeACreer.Count > 0)
                    {
                        //Création des articles
                        Results.Add(this._CreationArticle());

                        foreach (string No_Magasin in this._ParameCaisse.ListMagasin)
                        {
                            //Vérification code barre 2eme tour
                            try
                            {
                                // Same selection as the first pass. Details already linked in the
                                // first pass no longer have a null article, so they are not
                                // selected again.
                                Instructions ListInstructions = this._VerificationCodeBarre(No_Magasin);
                                if (ListInstructions.Count > 0)
                                {
                                    Instructions tempInstructions = new Instructions();
                                    foreach (Instruction Inst in ListInstructions)
                                    {
                                        tempInstructions.Add(Inst);
                                        if (tempInstructions.Count > 20)
                                        {
                                            Operation Op = new Operation();
                                            Op.No_Magasins = new string[] { No_Magasin };
                                            Op.Instructions.Add(tempInstructions);
                                            Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                                            tempInstructions.Clear();
                                        }
                                    }
                                    if (tempInstructions.Count > 0)
                                    {
                                        Operation Op = new Operation();
                                        Op.No_Magasins = new string[] { No_Magasin };
                                        Op.Instructions.Add(tempInstructions);
                                        Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                                    }
                                }
                            }
                            finally
                            {
                            }
                        }
                    }

                    // TransfertOuAjustement runs only the transfer, Ajustement only the
                    // adjustment, and TransfertOuAjustementAuto runs both, transfer first. The
                    // adjustment then works on the quantities left in ListArticleStock after
                    // _Transfert has lowered InfoStock.Qte.
                    if (_ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.TransfertOuAjustement ||
                        _ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.TransfertOuAjustementAuto)
                    {
                        //Transfert automatique
                        this._Transfert(Results);
                    }
                    if (_ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.Ajustement ||
                        _ParameCaisse.OptionAuto == ParameCaisse.TOptionAuto.TransfertOuAjustementAuto)
                    {
                        //Ajustement automatique
                        this._Ajustement(Results);
                    }
                    //MAJ 2eme TOUR ON BALAYE
                    if (this._StuctureCorrection.ListARemettreAJour.Count > 0)
                    {
                        this._LogWriter.Add(LoadResources.LoadPack.Translate("Mise à jour jour des ventes en erreurs. Si des erreurs persistent recommencer l'opération en changeant les paramètres."), Typeligne.Log);
                        //Mise à jour des ventes
                        //Mise à jour des articles
                        foreach (string No_Magasin in this._ParameCaisse.ListMagasin)
                        {
                            // ListARemettreAJour is keyed by store number, so stores with nothing
                            // set aside are skipped.
                            if (this._StuctureCorrection.ListARemettreAJour.ContainsKey(No_Magasin))
                            {
                                Instructions InstMaj = new Instructions();
                                foreach (InstMajDetvte Inst in this._StuctureCorrection.ListARemettreAJour[No_Magasin])
                                {
                                    // Actif is set to false on the correction structure each
                                    // instruction refers to before the instruction is sent again.
                                    Inst._StuctureCorrection.Actif = false;
                                    InstMaj.Add(Inst);
                                }

                                if (InstMaj.Count > 0)
                                {
                                    try
                                    {
                                        Instructions tempInstructions = new Instructions();
                                        foreach (Instruction Inst in InstMaj)
                                        {
                                            tempInstructions.Add(Inst);
                                            if (tempInstructions.Count > 20)
                                            {
                                                Operation Op = new Operation();
                                                Op.No_Magasins = new string[] { No_Magasin };
                                                Op.Instructions.Add(tempInstructions);
                                                Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                                                tempInstructions.Clear();
                                            }
                                        }
                                        if (tempInstructions.Count > 0)
                                        {
                                            Operation Op = new Operation();
                                            Op.No_Magasins = new string[] { No_Magasin };
                                            Op.Instructions.Add(tempInstructions);
                                            Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                                        }
                                    }
                                    finally
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
                //MAJ Client
                try
                {
                    // Customer updates go out one instruction per Operation instead of in batches.
                    // The query lists sale lines (ligvte), not details.
                    foreach (string No_Magasin in this._ParameCaisse.ListMagasin)
                    {
                        Instructions InstMaj = this._MajClient(No_Magasin);
                        if (InstMaj.Count > 0)
                        {
                            foreach (Instruction Inst in InstMaj)
                            {
                                Operation Op = new Operation();
                                Op.Instructions.Add(Inst);
                                Op.No_Magasins = new string[] { No_Magasin };
                                Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                            }
                        }
                    }
                }
                finally
                {
                }
                //Clôture des journées
                if (this._ParameCaisse.Cloture)
                {
                    // Runs only when Cloture is requested. Each ticket that qualifies becomes its
                    // own Operation.
                    try
                    {
                        foreach (string No_Magasin in this._ParameCaisse.ListMagasin)
                        {
                            Instructions InstMaj = this._Cloture(No_Magasin);
                            if (InstMaj.Count > 0)
                            {
                                foreach (Instruction Inst in InstMaj)
                                {
                                    Operation Op = new Operation();
                                    Op.Instructions.Add(Inst);
                                    Op.No_Magasins = new string[] { No_Magasin };
                                    Results.Add(Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection));
                                }
                            }
                        }
                    }
                    finally
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception in the chain, outer first, is logged as critical. Line breaks
                // become <br/>, and the source and stack trace are in italics. Nothing is
                // rethrown, so the log is still saved below and the caller gets the results
                // gathered before the failure.
                Exception tex = ex;
                while (tex != null)
                {
                    this._LogWriter.Add(tex.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + tex.Source.Replace("\n", "<br/>") + tex.StackTrace.Replace("\n", "<br/>") + "</i>", Typeligne.Critique);
                    tex = tex.InnerException;
                }
            }
            finally
            {
            }

            // The log is saved through its own Operation under the environment store. It runs last
            // so it holds every entry written above.
            Operation OpLog = new Operation();
            OpLog.Instructions.Add(this._LogWriter.InstructionsWrite());
            OpLog.No_Magasins = new string[] { this._Environment.NoMagasin };
            NoReturns rets = OpLog.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
            // The log save results come first and the work results are appended after them. The
            // logapplicatif entry is then looked up in the merged list.
            rets.Add(Results);
            NoReturn ret = rets.ReturnNoReturn("logapplicatif");
            // When the save returned no logapplicatif entry, one is built from the writer's own
            // number. If that number does not convert to a long, the conversion throws and the
            // entry is not added to the list.
            if (ret == null)
            {
                ret = new NoReturn();
                ret.NomTable = "logapplicatif";
                try
                {
                    ret.No_Interne = System.Convert.ToInt64(this._LogWriter.No_LogApplicatif).ToString();
                    rets.ListReturn.Add(ret);
                }
                catch
                {
                }
            }
            else
            {
                // Otherwise the writer takes the number from the returned entry when it has none
                // of its own.
                if (this._LogWriter.No_LogApplicatif == string.Empty)
                    this._LogWriter.No_LogApplicatif = ret.No_Interne.ToString();
            }
            // Tag carries the log's error level, so the caller can read the outcome of the run
            // from the logapplicatif entry.
            ret.Tag = this._LogWriter.NiveauErreur;
            return rets;
        }
        /// <summary>
        /// Création d'une commande
        /// </summary>
        private IDbCommand _CreateCommande(string Sql)
        {
            // Every query built here gets a 300-second timeout. The register parameters are added
            // only when the SQL names @caisse_deb, so the store query and the adjustment query,
            // which have no filter, get no extra parameters.
            IDbCommand cmd = this._SqlConnection.CreateCommand();
            cmd.CommandText = Sql;
            cmd.CommandTimeout = 300;
            if (!this._ParameCaisse.AllCaisse && Sql.Contains("@caisse_deb"))
            {
                this._AjoutParametre(cmd, "@caisse_deb", this._ParameCaisse.CaisseDeb);
                this._AjoutParametre(cmd, "@caisse_fin", this._ParameCaisse.CaisseFin);
            }
            return cmd;
        }
        /// <summary>
        /// Ajout d'un paramètre à une commande
        /// </summary>
        private void _AjoutParametre(IDbCommand cmd, string Nom, object Valeur)
        {
            IDbDataParameter param = cmd.CreateParameter();
            param.ParameterName = Nom;
            // A null value is stored as DBNull.Value, the ADO.NET form of SQL NULL.
            param.Value = Valeur ?? DBNull.Value;
            cmd.Parameters.Add(param);
        }
        /// <summary>
        /// Contrôle des codes barres.
        /// </summary>
        private Instructions _VerificationCodeBarre(string No_Magasin)
        {
            // The indexer throws KeyNotFoundException if the store number was not returned by the
            // store query in MettreAJour. The same lookup appears in _QteVte, _MajClient and
            // _Cloture.
            this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Contrôle des codes barres magasins [(MAG {0})]", this._Code_Magasin[No_Magasin]), Typeligne.Log);

            // The query selects the store's details in the range that have a code but no article,
            // are not at the updated state and are not on a monetic line. The code is matched with
            // ConditionCode's condition on alias c, critcode gives its model and size, and article
            // gives this store's article for that model and size. A detail that already names a
            // model must match the code's model.
            Instructions retInstructions = new Instructions();
            //núm det vente du code barre absent du détail des ventes
            string Sql = string.Format("SELECT d.no_detvte, a.no_article, cc.no_critmod " +
                " FROM detvte AS d LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)" +
                " LEFT JOIN code As c ON(c.code = d.code AND {4})" +
                " LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code)" +
                " LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = e.no_magasin)" +
                " WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3}" +
                " AND e.no_magasin = '{2}' AND d.no_article IS NULL AND d.code IS NOT NULL AND ((d.no_critmod IS NOT NULL AND d.no_critmod = cc.no_critmod) OR d.no_critmod IS NULL) AND d.maj <> '{5}' AND (l.flag & {6}) = 0",
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateDeb),
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateFin),
                No_Magasin, this._WhereCaisse, ConditionCode.RetourWhereArticle("c"), EtatLigneMisAJour, FlagReglementMonetique);
            try
            {
                IDbCommand cmd = this._CreateCommande(Sql);
                IDataReader dr = null;
                try
                {
                    dr = new SQLDataReader(cmd.ExecuteReader());
                    while (dr.Read())
                    {
                        // A non-null column 1 means the store has the article, so both the article
                        // and the model are written. Otherwise only the model is written when the
                        // code resolved to one. A code that matched nothing yields no instruction.
                        // Each update is keyed by no_detvte.
                        if (!dr.IsDBNull(1))
                            retInstructions.Add(new InstructionUpdate("detvte", new Field[]{
                                new Field("no_detvte", dr.GetString(0)),new Field("no_article", dr.GetString(1)), new Field("no_critmod", dr.GetString(2))
                            }, dr.GetString(0)));
                        else if (!dr.IsDBNull(2))
                            retInstructions.Add(new InstructionUpdate("detvte", new Field[]{
                                new Field("no_detvte", dr.GetString(0)), new Field("no_critmod", dr.GetString(2))
                            }, dr.GetString(0)));
                    }
                }
                finally
                {
                    if (dr != null)
                        dr.Close();
                    dr = null;
                }
            }
            catch (Exception ex)
            {
                // Errors are rethrown wrapped with the query text. The outer catch of MettreAJour
                // logs the whole chain.
                throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
            }
            return retInstructions;
        }
        /// <summary>
        /// Mise à jour des articles
        /// </summary>
        private Instructions _QteVte(string No_Magasin)
        {
            Instructions retInstructions = new Instructions();
            //Mise à jour des articles
            this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour des articles du magasin [(MAG {0})]", this._Code_Magasin[No_Magasin]), Typeligne.Log);
            // Selects every detail of the store in the range whose maj differs from the updated
            // state and whose line is not a monetic payment. Each detail becomes an InstMajDetvte,
            // which is processed when its Operation runs.
            string Sql = string.Format("SELECT d.no_detvte FROM detvte AS d LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)" +
                " WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3}" +
                " AND e.no_magasin = '{2}' AND d.maj <> '{4}' AND (l.flag & {5}) = 0",
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateDeb),
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateFin),
                No_Magasin, this._WhereCaisse, EtatLigneMisAJour, FlagReglementMonetique);
            try
            {
                IDataReader dr = null;
                try
                {
                    dr = new SQLDataReader(this._CreateCommande(Sql).ExecuteReader());
                    while (dr.Read())
                    {
                        // Every instruction gets the run's log writer and the negative-update
                        // flag, so what it logs ends up in the same saved log.
                        InstMajDetvte Inst = new InstMajDetvte(dr.GetString(0));
                        Inst.LogWriter = this._LogWriter;
                        Inst.Negatif = this._Negatif;
                        // Without an automatic option the instruction gets neither a correction
                        // structure nor a sub-family.
                        if (this._StuctureCorrection != null)
                        {
                            Inst.No_Sous_Famille = this._StuctureCorrection.No_Sous_Famille;
                            Inst._StuctureCorrection = this._StuctureCorrection;
                        }
                        retInstructions.Add(Inst);
                    }
                }
                finally
                {
                    if (dr != null)
                        dr.Close();
                    dr = null;
                }
            }
            catch (Exception ex)
            {
                throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
            }
            return retInstructions;
        }
        /// <summary>
        /// Mise à jour des clients
        /// </summary>
        private Instructions _MajClient(string No_Magasin)
        {
            Instructions retInstructions = new Instructions();
            //Mise à jour des clients
            this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Mise à jour des achats et des comptes des clients du magasin [(MAG {0})]", this._Code_Magasin[No_Magasin]), Typeligne.Log);
            // Uses the same filters as _QteVte but on sale lines, and tests the line's own maj.
            // Each line becomes an InstMajClient.
            string Sql = string.Format("SELECT l.no_ligvte FROM ligvte AS l LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)" +
                " WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3}" +
                " AND e.no_magasin = '{2}' AND l.maj <> '{4}' AND (l.flag & {5}) = 0",
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateDeb),
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateFin),
                No_Magasin, this._WhereCaisse, EtatLigneMisAJour, FlagReglementMonetique);
            try
            {
                IDataReader dr = null;
                try
                {
                    dr = new SQLDataReader(this._CreateCommande(Sql).ExecuteReader());
                    while (dr.Read())
                    {
                        InstMajClient Inst = new InstMajClient(dr.GetString(0));
                        Inst.LogWriter = this._LogWriter;
                        retInstructions.Add(Inst);
                    }
                }
                finally
                {
                    if (dr != null)
                        dr.Close();
                    dr = null;
                }
            }
            catch (Exception ex)
            {
                throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
            }
            return retInstructions;
        }
        /// <summary>
        /// Contrôle des restes à transferer d'un ticket
        /// </summary>
        private void _DebitEnAttente()
        {
            this._LogWriter.Add(LoadResources.LoadPack.Translate("Vérification des débits en attente"), Typeligne.Log);

            // Lists the lines of all selected stores at once (through _IN) whose flag has the
            // monetic bit set, whatever their maj. The register filter applies when set.
            string Sql = string.Format("SELECT l.no_ligvte, e.date_vte, e.caisse, ma.code_magasin, l.n_debit FROM ligvte AS l LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) LEFT JOIN magasin AS ma ON(ma.no_magasin = e.no_magasin) WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3} AND e.no_magasin IN ({2}) AND (l.flag & {5}) <> 0",
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateDeb),
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateFin),
                this._IN, this._WhereCaisse, EtatLigneMisAJour, FlagReglementMonetique);
            try
            {
                IDataReader dr = null;
                try
                {
                    dr = new SQLDataReader(this._CreateCommande(Sql).ExecuteReader());

                    while (dr.Read())
                    {
                        // Each line is logged as a warning with its date (column 1), store code
                        // (column 3), register (column 2) and the debit number (column 4)
                        // formatted by PCode.
                        this._LogWriter.Add(LoadResources.LoadPack.StringFormat("{0:d} [(MAG {1})] caisse {2} débit {3} : Débit en attente", dr.GetDateTime(1), dr.GetInt32(3), dr.GetInt32(2), ProcedureFormatage.PCode(this._Environment.UserParams, null, dr.GetInt64(4))), Typeligne.Attention); ;
                    }
                }
                finally
                {
                    if (dr != null)
                        dr.Close();
                    dr = null;
                }
            }
            catch (Exception ex)
            {
                throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
            }
        }

        /// <summary>
        /// Création des codes barres à créer à la volée
        /// </summary>
        private NoReturns _CreationArticle()
        {
            // Creates one article per collected code, each in its own Operation so the new number
            // can be read back from the returns under the table article. The quantities are then
            // recorded against that number in ListArticleStock for the transfer and adjustment
            // steps.
            try
            {
                NoReturns rs = new NoReturns();
                this._LogWriter.Add(LoadResources.LoadPack.Translate("Création des articles"), Typeligne.Log);
                string Sql = string.Empty;
                try
                {
                    foreach (InstMajDetvte.InfoCode Info in this._StuctureCorrection.ListCodeACreer.Values)
                    {
                        // The article is built from the model, store and size collected for the
                        // code.
                        InstArticle InstArt = new InstArticle(Info.No_CritMod, Info.No_Magasin, Info.No_LibTaille);
                        NoReturns rets = new Operation()
                        {
                            Instructions = { InstArt }
                        }.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                        rs.Add(rets);
                        // The article number is read from the returns of this Operation alone,
                        // which holds just this creation.
                        string No_Article = rets.ReturnNo_Interne("article");

                        // qs always takes the sold quantity. qvs takes it only when quantity times
                        // unit price does not exceed the line total in absolute value. For
                        // example, Qte 3 and PVU 10 give qvs 3 with PVT 30 and qvs 0 with PVT 25.
                        // Qte -2, PVU 10 and PVT -20 give qs -2 and qvs -2.
                        int qs = 0;
                        int qvs = 0;
                        if (Info.Qte < 0)
                        {
                            qs = Info.Qte;
                            if (Math.Abs(System.Convert.ToDecimal(Info.Qte) * Info.PVU) <= Math.Abs(Info.PVT))
                                qvs = Info.Qte;
                        }
                        else
                        {
                            qs = Info.Qte;
                            if (Math.Abs(System.Convert.ToDecimal(Info.Qte) * Info.PVU) <= Math.Abs(Info.PVT))
                                qvs = Info.Qte;
                        }
                        // When the article is already listed, its three quantities are added to
                        // the existing entry. For example, two entries with Qte 2 and 1 leave Qte
                        // 3.
                        if (!this._StuctureCorrection.ListArticleStock.ContainsKey(No_Article))
                            this._StuctureCorrection.ListArticleStock.Add(No_Article, new InstMajDetvte.InfoStock(No_Article, Info.Qte, qs, qvs));
                        else
                        {
                            this._StuctureCorrection.ListArticleStock[No_Article].Qte += Info.Qte;
                            this._StuctureCorrection.ListArticleStock[No_Article].QteVte += qs;
                            this._StuctureCorrection.ListArticleStock[No_Article].QteVts += qvs;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
                }
                return rs;
            }
            finally
            {
            }
        }
        /// <summary>
        /// Mouvement de transfert automatique
        /// </summary>
        private void _Transfert(NoReturns ListErreur)
        {
            // Logs the step, then returns at once when there is no article to correct.
            this._LogWriter.Add(LoadResources.LoadPack.Translate("Correction par transfert"), Typeligne.Log);
            string Sql = string.Empty;
            if (this._StuctureCorrection.ListArticleStock.Count == 0)
                return;

            //Liste des mouvements émis
            Dictionary<string, MetierMvt> listMvtEmis = new Dictionary<string, MetierMvt>();
            try
            {
                // Collects the numbers of the articles to correct. The first query then finds, in
                // the stores whose codes are in ListMagasinTra, every article with one of their
                // sizes, together with its stock and store code.
                List<string> Articles = new List<string>();
                foreach (InstMajDetvte.InfoStock Info in this._StuctureCorrection.ListArticleStock.Values)
                {
                    Articles.Add(Info.No_Article);
                }
                Sql = string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, a.no_magasin, a.stock, ma.code_magasin FROM article AS a " +
                    "LEFT JOIN magasin AS ma ON(a.no_magasin = ma.no_magasin) " +
                    " WHERE a.no_libtaille IN (SELECT DISTINCT no_libtaille FROM article WHERE no_article IN({0})) " +
                    "AND a.no_magasin IN(SELECT no_magasin FROM magasin WHERE code_magasin IN({1})) ORDER BY a.no_critmod, a.no_libtaille",
                    RepCommon.StringSQL.GenerationIN(Articles),
                    RepCommon.StringSQL.GenerationIN(this._ParameCaisse.ListMagasinTra));
                //Liste CritMod et Libtaille avec la liste des magasins
                Dictionary<string, InfoTraCrit> listArtTra = new Dictionary<string, InfoTraCrit>();
                // Rows are grouped under the key "critmod-libtaille" into InfoTraCrit, with one
                // InfoTra per store article. The delegate runs during Execute and calls
                // CancelCheck on each row.
                SQLDirectReader DirectSql = new SQLDirectReader(this._SqlConnection, Sql);
                DirectSql.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        string No_CritMod = SqlDataResult.DataReader.GetString(0);
                        string No_LibTaille = SqlDataResult.DataReader.GetString(1);
                        string Index = string.Format("{0}-{1}", No_CritMod, No_LibTaille);
                        // The object built here is replaced by the stored one when the key already
                        // exists, so every row of the same model and size lands in one list.
                        InfoTraCrit InfoTraCrit = new InfoTraCrit();
                        if (!listArtTra.ContainsKey(Index))
                        {
                            InfoTraCrit = new InfoTraCrit();
                            InfoTraCrit.No_Critmod = No_CritMod;
                            InfoTraCrit.No_LibTaille = No_LibTaille;
                            listArtTra.Add(Index, InfoTraCrit);
                        }
                        else
                        {
                            InfoTraCrit = listArtTra[Index];
                        }
                        InfoTra InfoTra = new InfoTra();
                        InfoTra.No_Article = SqlDataResult.DataReader.GetString(2);
                        InfoTra.No_Magasin = SqlDataResult.DataReader.GetString(3);
                        InfoTra.Stock = SqlDataResult.DataReader.GetInt32(4);
                        InfoTra.Code_Magasin = SqlDataResult.DataReader.GetInt32(5);
                        InfoTraCrit.ListArtMag.Add(InfoTra);
                    }
                };
                DirectSql.Execute(this._MAJTraitment);

                // The second query reads the articles to correct themselves, with the size order
                // used for the size entries and their current stock. Rows are sorted by model,
                // size order and store.
                Sql = string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, a.no_magasin, lt.ordre, a.stock FROM article AS a LEFT JOIN libtaille As lt ON(lt.no_libtaille = a.no_libtaille) WHERE a.no_article IN({0}) ORDER BY a.no_critmod, lt.ordre, a.no_magasin",
                    RepCommon.StringSQL.GenerationIN(Articles));
                // Donors are taken in the order of ListMagasinTra. The comparer ranks each store
                // article by the position of its store code in that list.
                InfoTraCrit.SortTra Sort = new InfoTraCrit.SortTra(this._ParameCaisse.ListMagasinTra);
                //Création des mouvements
                string Designation = string.Empty;
                // The movement label shows one date when the range is a single day and both ends
                // otherwise, always followed by today's date.
                if (this._ParameCaisse.DateDeb == this._ParameCaisse.DateFin)
                    Designation = LoadResources.LoadPack.StringFormat("Du {0:d} fait le {1:d}", this._ParameCaisse.DateDeb, DateTime.Today);
                else
                    Designation = LoadResources.LoadPack.StringFormat("Du {0:d} au {1:d} fait le {2:d}", this._ParameCaisse.DateDeb, this._ParameCaisse.DateFin, DateTime.Today);

                Dictionary<string, MetierMvt.LigneTra> dicLignes = new Dictionary<string, MetierMvt.LigneTra>();
                SQLDirectReader DirectSql2 = new SQLDirectReader(this._SqlConnection, Sql);
                DirectSql2.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        string No_CritMod = SqlDataResult.DataReader.GetString(0);
                        string No_LibTaille = SqlDataResult.DataReader.GetString(1);
                        string Index = string.Format("{0}-{1}", No_CritMod, No_LibTaille);
                        // Articles with no donor group get no transfer. A group is sorted before
                        // each use and shared by every receiver of that model and size, so stock
                        // taken for one receiver is no longer offered to the next.
                        if (listArtTra.ContainsKey(Index))
                        {
                            InfoTraCrit InfoTraCrit = listArtTra[Index];
                            InfoTraCrit.ListArtMag.Sort(Sort);
                            string No_Article = SqlDataResult.DataReader.GetString(2);
                            string No_Magasin = SqlDataResult.DataReader.GetString(3);
                            int Ordre = SqlDataResult.DataReader.GetInt32(4);
                            int Stock = SqlDataResult.DataReader.GetInt32(5);
                            InstMajDetvte.InfoStock InfoStock = this._StuctureCorrection.ListArticleStock[No_Article];
                            // Only articles with a sold quantity of zero or more receive
                            // transfers.
                            if (InfoStock.Qte >= 0)
                            {
                                foreach (InfoTra InfoMag in InfoTraCrit.ListArtMag)
                                {
                                    // The need is recomputed on each pass as the remaining
                                    // quantity minus the receiver's stock. For example, Qte 5 and
                                    // Stock 1 give Reste 4. A donor with 3 gives 3, and Qte falls
                                    // to 2. The next Reste is 1, so a donor with 2 gives 1 and the
                                    // loop stops.
                                    int Reste = InfoStock.Qte - Stock;
                                    if (Reste <= 0)
                                        break;
                                    // A donor needs positive stock and must be another store, so
                                    // the receiver's own article is skipped.
                                    if (InfoMag.Stock > 0 && InfoMag.No_Magasin != No_Magasin)
                                    {
                                        //teste si le stock est disponible
                                        string MagIndex = string.Format("{0}-{1}-{2}", No_CritMod, No_Magasin, InfoMag.No_Magasin);
                                        // There is one transfer line per model, receiving store
                                        // and donor store. Each size taken is added to that line
                                        // under the article number.
                                        int Qte = Reste;
                                        // Never takes more than the donor's recorded stock.
                                        // InfoMag.Stock is lowered by what is taken.
                                        if (Qte > InfoMag.Stock)
                                            Qte = InfoMag.Stock;
                                        // Both counters drop by the same amount, so the remaining
                                        // need and the donor's offer stay consistent for the
                                        // following passes.
                                        InfoStock.Qte -= Qte;
                                        InfoMag.Stock -= Qte;
                                        // The line runs from the donor (E) to the receiver (R), is
                                        // dated at the start of the range, and takes the
                                        // collection from the user's local settings.
                                        if (!dicLignes.ContainsKey(MagIndex))
                                        {
                                            MetierMvt.LigneTra MetierLigneTra = new MetierMvt.LigneTra();
                                            MetierLigneTra.No_MagasinE = InfoMag.No_Magasin;
                                            MetierLigneTra.No_MagasinR = No_Magasin;
                                            MetierLigneTra.No_CritMod = No_CritMod;
                                            MetierLigneTra.DateTra = this._ParameCaisse.DateDeb;
                                            MetierLigneTra.No_Collection = this._Environment.UserParams.LocalComportement.CollectionDefaut.ToString();
                                            dicLignes.Add(MagIndex, MetierLigneTra);
                                        }
                                        MetierMvt.LigneTra.CTailles Tailles = new MetierMvt.LigneTra.CTailles(Ordre);
                                        Tailles.Qte = Qte;
                                        Tailles.No_LibTaille = System.Convert.ToInt64(No_LibTaille);
                                        dicLignes[MagIndex].Tailles.Add(No_Article, Tailles);
                                    }
                                }
                            }
                        }
                    }
                };
                DirectSql2.Execute(this._MAJTraitment);
                // Transfers are emitted only when at least one line was built.
                if (dicLignes.Count > 0)
                {
                    // The movement type switches to EmissionVteTra when the user parameter
                    // OptionsCoefAll is set.
                    ContexteReplicateur _ContexteReplicateur = new ContexteReplicateur(this._MAJTraitment, this._Environment, this._SqlConnection);
                    MetierMvt.TypeUniversalMvt typeMvt = MetierMvt.TypeUniversalMvt.EmissionTra;
                    //Type de mouvement si la case à cocher dans les options des paramètres et non dans les options
                    if (_ContexteReplicateur.UserParam.LocalComportement.OptionsCoefAll)
                        typeMvt = MetierMvt.TypeUniversalMvt.EmissionVteTra;

                    // ImportationTransfert fills listMvtEmis with the movements it emits. Each of
                    // their header codes is then logged with its collection.
                    MetierMvt.ImportationTransfert(_ContexteReplicateur,
                       dicLignes, listMvtEmis, Designation, (decimal)1, typeMvt, MetierMvt.PolitiqueDeSaisie.TransfertDirect, null, this._LogWriter, true, true);
                    if (listMvtEmis.Count > 0)
                    {
                        foreach (MetierMvt Metier in listMvtEmis.Values)
                        {
                            foreach (long Code_Ent in Metier.GetListCodeEnt())
                            {
                                this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Création du transfert {0} dans la collection [(COL {1})]", ProcedureFormatage.PCode(this._Environment.UserParams, null, Code_Ent), Metier.GetMvtEntNoCollection()), Typeligne.Log); ;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the transfer step is wrapped with the last query text and ends
                // the main sequence of MettreAJour.
                throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
            }
        }
        /// <summary>
        /// Holds all store articles of one model and size in the transfer stores. Their stock is
        /// lowered as transfers are planned.
        /// </summary>
        public class InfoTraCrit
        {
            public string No_Critmod = string.Empty;
            public string No_LibTaille = string.Empty;
            /// <summary>
            /// Liste des articles
            /// </summary>
            public List<InfoTra> ListArtMag = new List<InfoTra>();

            public class SortTra : Comparer<InfoTra>
            {
                private List<int> _ListMag;
                public SortTra(List<int> ListMag)
                {
                    this._ListMag = ListMag;
                }
                public override int Compare(InfoTra x, InfoTra y)
                {
                    // A store code missing from the list gets index -1 and would sort first. The
                    // first query in _Transfert only returns stores from that list.
                    return this._ListMag.IndexOf(x.Code_Magasin).CompareTo(this._ListMag.IndexOf(y.Code_Magasin));
                }
            }
        }

        /// <summary>
        /// One donor candidate, a store's article and its stock. _Transfert fills the article,
        /// store, stock and store code.
        /// </summary>
        public class InfoTra
        {
            public string No_Article = string.Empty;
            public string No_Magasin = string.Empty;
            public decimal Pa = 0.0M;
            public int Stock = 0;
            public decimal Pv = 0.0M;
            public decimal Taux1 = 0.0M;
            public decimal Taux2 = 0.0M;
            public int Code_Magasin = 0;
        }

        /// <summary>
        /// Holds one row of the adjustment query, with its tax rates already turned into
        /// multipliers and the model type masked out of the model flag.
        /// </summary>
        private class _Buffer
        {
            public string No_Article = string.Empty;
            public string No_Magasin = string.Empty;
            public string No_Critmod = string.Empty;
            public decimal Pa = 0.0M;
            public decimal Pa_hc = 0.0M;
            public int Stock = 0;
            public int Qvt = 0;
            public int Qvs = 0;
            public int Qlv = 0;
            public int Std = 0;
            public decimal Pv = 0.0M;
            public decimal Taxe1 = 0.0M;
            public decimal Taxe2 = 0.0M;
            public RepCommon.TypeModeles TypeModele = RepCommon.TypeModeles.None;
        }
        /// <summary>
        /// Mouvement de d'ajustement
        /// </summary>
        private void _Ajustement(NoReturns ListErreur)
        {
            // No_EnteteMvt holds the header of the store being processed. Because rows are ordered
            // by store, it always belongs to the store whose lines are being built.
            string No_EnteteMvt = string.Empty;
            // Collects the sale-counter updates, which are sent in batches after all movements.
            Instructions Instructions = new Instructions();
            this._LogWriter.Add(LoadResources.LoadPack.Translate("Correction par ajustement"), Typeligne.Log);
            string Sql = string.Empty;
            // Logs the step, then returns at once when there is no article to correct.
            if (this._StuctureCorrection.ListArticleStock.Count == 0)
                return;
            Sql = string.Empty;
            try
            {
                //Ajustement
                List<string> Articles = new List<string>();
                foreach (InstMajDetvte.InfoStock Info in this._StuctureCorrection.ListArticleStock.Values)
                {
                    Articles.Add(Info.No_Article);
                }
                // Reads each article to correct with its costs, stock, counters, sale price, model
                // flag and the two rates of its model's tax group for the store's country, at
                // order 1 and order 10. Each rate is the one with the latest date among the rates
                // valid on DateDeb with quarantaine 0. A missing rate becomes 0.
                Sql = string.Format("SELECT a.no_article, a.no_magasin, a.no_critmod, a.pa, a.pa_hc, a.stock, a.qvt, a.qvs, a.qlv, a.std, a.pva, COALESCE(tt1.taux,0), COALESCE(tt2.taux,0), m.flag FROM article AS a " +
                    "LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) LEFT JOIN modele AS m ON(c.no_modele = m.no_modele)" +
                    " LEFT JOIN magasin AS ma ON(a.no_magasin = ma.no_magasin)" +
                    " LEFT JOIN taxe AS t1 ON(m.no_groupe_taxe = t1.no_groupe_taxe AND t1.no_pays = ma.no_pays AND t1.ordre = 1)" +
                    " LEFT JOIN tauxtaxe AS tt1 ON(tt1.no_taxe = t1.no_taxe AND tt1.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date_debut <= '{2}' AND tt.date_fin >= '{2}' AND tt.no_taxe = t1.no_taxe AND tt.quarantaine = '{3}'))" +
                    " LEFT JOIN taxe AS t2 ON(m.no_groupe_taxe = t2.no_groupe_taxe AND t2.no_pays = ma.no_pays AND t2.ordre = 10)" +
                    " LEFT JOIN tauxtaxe AS tt2 ON(tt2.no_taxe = t2.no_taxe AND tt2.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date_debut <= '{2}' AND tt.date_fin >= '{2}' AND tt.no_taxe = t2.no_taxe AND tt.quarantaine = '{3}')) " +
                    " WHERE a.no_article IN({0})" +
                    " ORDER BY a.no_magasin, a.no_critmod",
                    RepCommon.StringSQL.GenerationIN(Articles), 0, RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateDeb), 0);
                IDataReader dr = null;
                string Designation = string.Empty;
                // The label follows the same rule as in _Transfert: one date for a single day,
                // otherwise both ends, plus today's date.
                if (this._ParameCaisse.DateDeb == this._ParameCaisse.DateFin)
                    Designation = LoadResources.LoadPack.StringFormat("Du {0:d} fait le {1:d}", this._ParameCaisse.DateDeb, DateTime.Today);
                else
                    Designation = LoadResources.LoadPack.StringFormat("Du {0:d} au {1:d} fait le {2:d}", this._ParameCaisse.DateDeb, this._ParameCaisse.DateFin, DateTime.Today);
                // Maps each store to its header instruction. The header's child list serves as the
                // queue of movement lines for that store.
                Dictionary<string, InstructionInsert> dicInst = new Dictionary<string, InstructionInsert>();
                IDbCommand cmd = this._CreateCommande(Sql);
                string CritMod = string.Empty;
                string Magasin = string.Empty;
                InstructionInsert InstCritMod = null;
                //Initialisation de la liste pour ne pas avoir de problème de dataReader
                List<_Buffer> _ListBuffer = new List<_Buffer>();
                dr = new SQLDataReader(cmd.ExecuteReader());
                try
                {
                    while (dr.Read())
                    {
                        _Buffer _Buffer = new _Buffer();
                        _Buffer.No_Article = dr.GetString(0);
                        _Buffer.No_Magasin = dr.GetString(1);
                        _Buffer.No_Critmod = dr.GetString(2);
                        _Buffer.Pa = dr.GetDecimal(3);
                        _Buffer.Pa_hc = dr.GetDecimal(4);
                        _Buffer.Stock = dr.GetInt32(5);
                        _Buffer.Qvt = dr.GetInt32(6);
                        _Buffer.Qvs = dr.GetInt32(7);
                        _Buffer.Qlv = dr.GetInt32(8);
                        _Buffer.Std = dr.GetInt32(9);
                        _Buffer.Pv = dr.GetDecimal(10);
                        // Rates become multipliers. A rate of 0.2 is stored as 1.2, and a missing
                        // tax as 1.
                        _Buffer.Taxe1 = dr.GetDecimal(11) + 1;
                        _Buffer.Taxe2 = dr.GetDecimal(12) + 1;
                        // Keeps the low four bits of the model flag as the model type.
                        _Buffer.TypeModele = (RepCommon.TypeModeles)(dr.GetInt32(13) & MasqueTypeModele);
                        _ListBuffer.Add(_Buffer);
                    }
                }
                finally
                {
                    if (dr != null)
                        dr.Close();
                    dr = null;
                }
                foreach (_Buffer _Buffer in _ListBuffer)
                {
                    InstMajDetvte.InfoStock Info = this._StuctureCorrection.ListArticleStock[_Buffer.No_Article];
                    // Articles whose sold quantity is negative are not adjusted.
                    if (Info.Qte >= 0)
                    {
                        // qs is the stock still missing after any transfer. For example, Qte 4
                        // with stock 1 gives qs 3. Zero or less creates no movement.
                        int qs = Info.Qte - _Buffer.Stock;
                        int qvt = 0;
                        int qvs = 0;
                        // When fewer sales are recorded on the article than were sold, the
                        // difference is put back. For example, QteVte 5 and Qvt 2 give qvt 3. A
                        // posted sale does not lower the stock, so qs stays the missing stock.
                        if (_Buffer.Qvt < Info.QteVte)
                        {
                            if (Info.QteVte > 0)
                            {
                                //On remet les ventes identiques
                                qvt = Info.QteVte - _Buffer.Qvt;
                                if (qvt <= 0)
                                {
                                    //Remise à zero des anciennes valeurs
                                    qvt = 0;
                                }
                            }
                        }
                        // Applies the same rule to the other counter: QteVts 4 and Qvs 1 give qvs
                        // 3.
                        if (_Buffer.Qvs < Info.QteVts)
                        {
                            if (Info.QteVts > 0)
                            {
                                //On remet les ventes identiques
                                qvs += Info.QteVts - _Buffer.Qvs;
                                if (qvs <= 0)
                                {
                                    //Remise à zero des anciennes valeurs
                                    qvs = 0;
                                }
                            }
                        }
                        // Counter updates are queued and sent after the loop, outside the
                        // movement.
                        if (qvt != 0 || qvs != 0)
                        {
                            //Mise à jour du stock
                            Instructions.Add(new InstMajArticle(Info.No_Article, false, new Field("qvt", qvt), new Field("qvs", qvs)));
                        }

                        if (qs > 0)
                        {
                            //Création du mouvement
                            if (!dicInst.ContainsKey(_Buffer.No_Magasin))
                            {
                                //Création de l'entête
                                InstructionInsert InstEntVmvt = new InstructionInsert("entmvt", new Field[] {
                                        new Field("no_magasin", _Buffer.No_Magasin),
                                        new Field("no_collection", this._No_Collection),
                                        new Field("date_ent", this._ParameCaisse.DateDeb),
                                        new Field("coef_pa", 1.0),
                                        new Field("flag_type", FlagTypeAjustement),
                                        new Field("libelle", Designation),
                                        new Field("maj", EtatEnteteCreation)},
                                        new AutoCalCul[] {new AutoCode ("code_ent", "no_collection", "", ""),
                                            new AutoMulti("entmulti")
                                        });
                                Operation OpInsertEntete = new Operation();
                                OpInsertEntete.Instructions.Add(InstEntVmvt);
                                OpInsertEntete.No_Magasins = new string[] { _Buffer.No_Magasin };
                                try
                                {
                                    NoReturns rets = OpInsertEntete.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                                    ListErreur.Add(rets);
                                    // An empty number skips the log query below. The lines built
                                    // later still take this value as their header.
                                    No_EnteteMvt = rets.ReturnNo_Interne("entmvt");
                                    // Logs the code and collection of every header that shares the
                                    // new header's entmulti value.
                                    if (No_EnteteMvt != string.Empty)
                                    {
                                        Sql = string.Format("SELECT e.code_ent, e.no_collection FROM entmvt AS e WHERE entmulti IN(SELECT entmulti FROM entmvt WHERE no_entmvt = '{0}')",
                                            No_EnteteMvt);
                                        try
                                        {
                                            this._SqlConnection.CreateCommand();
                                            cmd.CommandText = Sql;
                                            dr = new SQLDataReader(cmd.ExecuteReader());
                                            while (dr.Read())
                                            {
                                                this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Création de l'ajustement {0} dans la collection [(COL {1})]", ProcedureFormatage.PCode(this._Environment.UserParams, null, dr.GetInt64(0)), dr.GetString(1)), Typeligne.Log); ;
                                            }
                                        }
                                        finally
                                        {
                                            if (dr != null)
                                                dr.Close();
                                            dr = null;
                                        }
                                    }
                                }
                                finally
                                {
                                }
                                // The header instruction is stored under its store, so later rows
                                // of that store reuse it.
                                dicInst.Add(_Buffer.No_Magasin, InstEntVmvt);
                            }
                            // Rows arrive sorted by store, then model, so a change in either
                            // closes the current line group. The previous store's queued lines are
                            // sent and the queue is cleared. A new ligmvt line is then started
                            // under the current header.
                            if (CritMod != _Buffer.No_Critmod || Magasin != _Buffer.No_Magasin)
                            {
                                if (Magasin != string.Empty)
                                {
                                    Operation OpInsertLigne = new Operation();
                                    OpInsertLigne.Instructions.Add(dicInst[Magasin].Instructions);
                                    OpInsertLigne.No_Magasins = new string[] { Magasin };
                                    try
                                    {
                                        NoReturns rets = OpInsertLigne.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                                        ListErreur.Add(rets);
                                    }
                                    finally
                                    {
                                    }
                                    dicInst[Magasin].Instructions.Clear();
                                }

                                // code_ligne is computed from the header number and ligmulti is
                                // filled automatically.
                                InstCritMod = new InstructionInsert("ligmvt", new Field[] {
                                        new Field("no_critmod", _Buffer.No_Critmod),
                                        new Field("no_entmvt", No_EnteteMvt)},
                                        new AutoCalCul[] { new AutoCode("code_ligne", "no_entmvt", string.Empty, string.Empty), new AutoMulti("ligmulti") });
                                dicInst[_Buffer.No_Magasin].Instructions.Add(InstCritMod);
                                //Mise à jour du No_CritMod et No_Magasin
                                CritMod = _Buffer.No_Critmod;
                                Magasin = _Buffer.No_Magasin;
                            }
                            //Création du détail en cours

                            InstructionInsert Inst = new InstructionInsert("detmvt", new Field[] {
                                    new Field("no_article", _Buffer.No_Article),
                                    new Field("qt_liv", qs),
                                    new Field("pa_hc", _Buffer.Pa_hc),
                                    new Field("pa", _Buffer.Pa),
                                    new Field("pv", _Buffer.Pv),
                                    new Field("taxe1", _Buffer.Taxe1),
                                    new Field("taxe2", _Buffer.Taxe2)});
                            // The detail goes under the current model line, with qs as the
                            // delivered quantity and the article's costs, price and tax
                            // multipliers.
                            InstCritMod.Instructions.Add(Inst);
                            // The movement brings its quantity into the article's stock, as a validated transfer does.
                            InstCritMod.Instructions.Add(new InstMajArticle(_Buffer.No_Article, false, new Field("stock", qs)));
                        }
                    }
                }
                // Sends the lines still queued for the last store once the loop is done.
                if (Magasin != string.Empty)
                {
                    Operation OpInsertLigne = new Operation();
                    OpInsertLigne.Instructions.Add(dicInst[Magasin].Instructions);
                    OpInsertLigne.No_Magasins = new string[] { Magasin };
                    try
                    {
                        NoReturns rets = OpInsertLigne.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                        ListErreur.Add(rets);
                    }
                    finally
                    {
                    }
                    dicInst[Magasin].Instructions.Clear();
                }
            }
            catch (Exception ex)
            {
                throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
            }

            // The counter updates are sent in batches of 21, and the Operation carries no store.
            // They go out only after all movements have been sent.
            Instructions _Instructions = new Instructions();
            foreach (Instruction Inst in Instructions)
            {
                _Instructions.Add(Inst);
                if (_Instructions.Count > 20)
                {
                    Operation Op = new Operation();
                    Op.Instructions.Add(_Instructions);
                    try
                    {
                        NoReturns rets = Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                        ListErreur.Add(rets);
                    }
                    finally
                    {
                    }
                    _Instructions.Clear();
                }
            }
            if (_Instructions.Count > 0)
            {
                Operation Op = new Operation();
                Op.Instructions.Add(_Instructions);
                NoReturns rets = Op.TraitementOperation(this._MAJTraitment, this._Environment, this._SqlConnection);
                ListErreur.Add(rets);
                _Instructions.Clear();
            }
        }
        /// <summary>
        /// Controle des tickets non clôturés pour la clôture de journée
        /// </summary>
        private Instructions _Cloture(string No_Magasin)
        {
            // Logs the step under the store's code before the query runs.
            this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Clôture des journées des ventes du magasin [(MAG {0})]", this._Code_Magasin[No_Magasin]), Typeligne.Log);

            Instructions retInstructions = new Instructions();
            // Lists the store's unclosed tickets in the range that are out of quarantine and have
            // n_detail equal to n_maj, along with the result of the database function
            // controlevente for each ticket.
            string Sql = string.Format("SELECT e.no_entvte, m.code_magasin, e.date_vte, e.caisse, controlevente(e.no_entvte) FROM entvte AS e LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3} " +
                "AND e.no_magasin = '{2}' AND e.cloture = false AND e.quarantaine = 0 AND e.n_detail = e.n_maj",
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateDeb),
                RepCommon.StringSQL.FormatSQLDate(this._ParameCaisse.DateFin),
                No_Magasin, this._WhereCaisse, ConditionCode.RetourWhereArticle("c"), EtatLigneMisAJour, FlagReglementMonetique);
            try
            {
                IDbCommand cmd = this._CreateCommande(Sql);
                IDataReader dr = null;
                try
                {
                    dr = new SQLDataReader(cmd.ExecuteReader());
                    while (dr.Read())
                    {
                        // Each ticket is marked closed and end of day, and its control value is
                        // stored. MettreAJour sends each of these instructions as its own
                        // Operation.
                        retInstructions.Add(new InstructionUpdate("entvte", new Field[]{
                            new Field("cloture", true), new Field("findejournee", true),  new Field("controle", dr.GetString(4))
                        }, dr.GetString(0)));
                        this._LogWriter.Add(LoadResources.LoadPack.StringFormat("Clôture de la journée du {0:d} du magasin [(MAG {1})] de la caisse", dr.GetDateTime(2), dr.GetInt32(1), dr.GetInt16(3)), Typeligne.Log); ;
                    }
                }
                finally
                {
                    if (dr != null)
                        dr.Close();
                    dr = null;
                }
            }
            catch (Exception ex)
            {
                throw new UEG_Exception(ex, ErreurExecutionSQL, Sql);
            }
            return retInstructions;
        }
    }
}

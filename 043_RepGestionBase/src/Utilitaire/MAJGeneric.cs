/*
 * Groups three helpers for a replication tool. MAJGeneric is the base for update tasks: the caller
 * runs InitTraitment to store the progress, environment, connection and culture and to pass
 * arguments to SetParams, then runs Execute, which hands off to the subclass's Run. Balai purges
 * rows flagged as quarantined, repeating passes until one deletes nothing, and then deletes
 * orphaned barcode rows from the code table. LigneWriter holds one log line and renders it as
 * HTML, and LigneWriters is a typed list of such lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;
using LoadResources;
using logger;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.MessageLog;
using RepGestionSQL;
using TemplateObjet;
using IOLicense = IOLicence;

namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Cette classe définie une mise à jour particulière pour le repartiteur.<br></br>
    /// Cette classe doit être dérivée.
    /// </summary>


    abstract public class MAJGeneric
    {

        // -- accès à l'environement utilisé pour les requêtes -- //
        protected RepEnvironment _Environment;

        // -- accès à la connexion externe utilisée pour les requêtes -- //
        protected IDbConnection _SqlConnection;
        /// <summary>
        /// Set by InitTraitment and, like the other fields here, still null until that call.
        /// </summary>
        protected ProgressTraitment _MAJTraitment;
        /// <summary>
        /// Holds the pack's current culture until InitTraitment replaces it with the slot culture.
        /// </summary>
        protected CultureInfo _SlotCulture = LoadPack.CurrentCulture;

        /// <summary>
        /// Implemented by each subclass with the actual update work; it is reached only through
        /// Execute.
        /// </summary>
        protected abstract NoReturns Run();

        public MAJGeneric() : base()
        {        
        }


        /// <summary>
        /// Initialisation avant d’utiliser la tâche de mise à jour.
        /// </summary>
        /// <param name="MAJTraitment"></param>
        /// <param name="Environment"></param>
        /// <param name="SqlConnection"></param>
        public void InitTraitment(ProgressTraitment MAJTraitment, RepEnvironment Environment, IDbConnection SqlConnection, CultureInfo SlotCulture, string Args)
        {
            _MAJTraitment = MAJTraitment;
            _Environment = Environment;
            _SqlConnection = SqlConnection;
            _SlotCulture = SlotCulture;
            // Called after every field is assigned, so an override of SetParams can already use
            // the environment, connection and culture.
            this.SetParams(Args);
        }


        /// <summary>
        /// Méthode appelée par le système pour déclencher la mise à jour.
        /// </summary>
        /// <returns></returns>
        public NoReturns Execute()
        {
            // Execute adds nothing around Run, so any exception from the subclass reaches the
            // caller unchanged.
            return Run();
        }

        /// <summary>
        /// Utilitaire pour charger les filtres utilisateurs
        /// </summary>
        /// <param name="Traitment"></param>
        /// <param name="SqlConnection"></param>
        /// <returns></returns>

        public string LoadFilters(ProgressTraitment Traitment, IDbConnection SqlConnection)
        {
            // Uses the connection passed in, but reads the profile number from _Environment, so
            // InitTraitment must have run first or this line fails.
            SQLDirectReader Reader = new SQLDirectReader(SqlConnection, "SELECT datafilters FROM profil WHERE no_profil = '" + EscapeSql(this._Environment.UserParams.No_Profil) + "'");

            // The scalar handler is attached before Execute so that the first column of the result
            // ends up in ContextReturnData.
            Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(SQLDirectReader.ReadScalarDataTraitment);
            Reader.Execute((TemplateObjet.ProgressTraitment)Traitment);

            if (Reader.ContextReturnData != null) return System.Convert.ToString(Reader.ContextReturnData);

            // An empty string means the profile has no filter value or the query returned nothing.
            return "";
        }

        private static string EscapeSql(object value)
        {
            // Doubles each single quote so the value stays one literal inside the quoted SQL
            // string, for example O'Neil becomes O''Neil.
            return System.Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Gets the raw Args string from InitTraitment, and the base version ignores it.
        /// </summary>
        protected virtual void SetParams(string Args)
        {
            // Vide de base.
        }

        public virtual IOLicense.CSTRights[] NeedRights()
        {
            // By default a task asks only for the RIO_GENE right, and subclasses override this to
            // ask for more.
            return new IOLicense.CSTRights[] { IOLicense.CSTRights.RIO_GENE };
        }

        public virtual string GetTraitmentName()
        {
            return LoadPack.Translate("Traitement de mise à jour");
        }
    }

    public class Balai
    {
        private const string Quarantaine = "quarantaine";
        /// <summary>
        /// Error identifiers used with UEG_Exception: cSQLError marks SQL failures and
        /// cBalayVidageErr marks other failures during a purge pass.
        /// </summary>
        private const int cSQLError = 16777236;
        private const int cBalayVidageErr = 16777237;
        /// <summary>
        /// Rebuilt on each call to Balayage and then read by Passe, so Passe depends on Balayage
        /// having filled it.
        /// </summary>
        private InfoTables _Schema;
        public Balai() : base()
        {
            return;
        }

        public int Balayage(ProgressTraitment BalayageTraitment, IDbConnection SqlConnection, RepEnvironment repEnv,InfoTables Schema)
        {            
            // Keeps only Standard tables that have a quarantaine column, and these are the only
            // tables Passe works on.
            _Schema = new InfoTables();
            foreach (InfoTable Table in Schema)
            {
                if (Table.Champs.ReturnPos(Quarantaine) != -1 && Table.TypeTable == TypeTable.Standard)
                {
                    _Schema.Add(Table);
                }
            }

            InfoTable critmod = _Schema.ReturnObject("critmod");
            InfoTable modele = _Schema.ReturnObject("modele");
            // critmod and modele are removed and added again so they come last, which means each
            // pass deletes from them after every other table.
            _Schema.Remove(critmod);
            _Schema.Remove(modele);
            _Schema.Add(critmod);
            _Schema.Add(modele);
                    
            int Total = 0;
            int Result = 0;
            int Passes = 0;

            // Passes repeat until one deletes zero rows, and Total adds up every pass. For
            // example, passes that delete 5, 2 and then 0 rows give three passes and a return
            // value of 7.
            do
            {
                Passes++;
                // CancelCheck runs before each pass, so a cancel request stops the work between
                // passes.
                BalayageTraitment.CancelCheck();
                using (BalayageTraitment.Logs.DoAndLog("Suppression des données en quarantaine, passe n°{0}...", Passes))
                {
                    Result = Passe(SqlConnection);
                    Total += Result;
                    BalayageTraitment.Logs.Info("{0} données supprimées!", Result);
                }
            } while (Result != 0);

            long Nbre = 0;
            string query = "SELECT count(*) FROM code WHERE code is null ";
            // Counts code rows that have a null code, or that match the article, client, bon or
            // vendeur condition from ConditionCode but have no row in critcode, codecarte, bon or
            // vendeur.
            query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL) ", RepCommon.ConditionCode.RetourWhereArticle("c"));
            query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN codecarte AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL)", RepCommon.ConditionCode.RetourWhereClient("c"));
            query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN bon AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL)", ConditionCode.RetourWhereBon("c"));
            query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN vendeur AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL)", ConditionCode.RetourWhereVendeur("c"));
            try
            {
                IDbCommand dbCom = SqlConnection.CreateCommand();
                // The timeout is 10800 seconds, which is three hours, because these subqueries run
                // over the whole code table.
                dbCom.CommandTimeout = 10800;
                dbCom.CommandText = query;
                Nbre = Convert.ToInt64(dbCom.ExecuteScalar());
            }
            catch (Exception ex)
            {
                // The query text goes into the exception so the statement that failed can be seen.
                throw new UEG_Exception(ex, cSQLError, query);
            }
            using (BalayageTraitment.Logs.DoAndLog("Suppression des codes barres inutile : {0}", Nbre))
            {
                // The DELETE uses the same conditions as the count above, and the count is only
                // used for the log message.
                query = "DELETE FROM code WHERE code is null ";
                query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL) ", RepCommon.ConditionCode.RetourWhereArticle("c"));
                query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN codecarte AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL)", RepCommon.ConditionCode.RetourWhereClient("c"));
                query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN bon AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL)", ConditionCode.RetourWhereBon("c"));
                query += string.Format("OR no_code IN(SELECT c.no_code FROM code AS c LEFT JOIN vendeur AS cc ON(c.no_code = cc.no_code) WHERE ({0}) AND cc.no_code IS NULL)", ConditionCode.RetourWhereVendeur("c"));
                try
                {
                    IDbCommand dbCom = SqlConnection.CreateCommand();
                    dbCom.CommandTimeout = 10800;
                    dbCom.CommandText = query;
                    dbCom.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw new UEG_Exception(ex, cSQLError, query);
                }
            }
            // The return value covers only quarantined rows; the barcode rows deleted above are
            // not included.
            return Total;
        }

        private int Passe(IDbConnection sqlConnection)
        {
            int Nbre = 0;
            try
            {
                IDbCommand dbCom = sqlConnection.CreateCommand();
                foreach (InfoTable Table in _Schema)
                {
                    if (Table.Champs.ReturnPos(Quarantaine) != -1 && Table.TypeTable == TypeTable.Standard)
                    {
                        // For a table named Article, this builds the condition article.quarantaine
                        // = 1 and the query SELECT no_article FROM article WHERE
                        // article.quarantaine = 1.
                        string WhereQuarantaine = string.Format("{0}.{1} = {2}", Table.Table.ToLower(), Quarantaine, 1);
                        dbCom.CommandText = string.Format("SELECT no_{0} FROM {0} WHERE {1}", Table.Table.ToLower(), WhereQuarantaine);
                        // All identifiers are read and the reader is closed before any DELETE
                        // runs, so the same command object can be reused for the deletes.
                        List<String> datas = new List<string>();

                        //On stocke tout d'abord les données a efffacer
                        try
                        {
                            IDataReader rsData = dbCom.ExecuteReader();
                            try
                            {
                                while (rsData.Read())
                                {
                                    // GetString expects the no_ column to be a string.
                                    datas.Add(rsData.GetString(0));
                                }
                            }
                            finally
                            {
                                rsData.Close();
                            }
                        }
                        catch { }
                        // The "{0}" argument leaves a placeholder in the template, so for article
                        // the template is DELETE FROM article WHERE no_article = '{0}', and each
                        // identifier is put in later.
                        string query = string.Format("DELETE FROM {0} WHERE no_{0} = '{1}'", Table.Table.ToLower(), "{0}");
                        foreach (string _Data in datas)
                        {
                            try
                            {
                                dbCom.CommandText = string.Format(query, _Data.Replace("'", "''"));
                                // Only the rows actually deleted are added to the count, and a row
                                // whose DELETE throws is skipped without being counted.
                                Nbre += dbCom.ExecuteNonQuery();
                            }
                            catch { }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                if(ex is UEG_Exception)
                {
                    // A UEG_Exception that already carries cSQLError is rethrown unchanged, and
                    // any other error is wrapped with cBalayVidageErr.
                    if ((ex as UEG_Exception).UError.IdErr == cSQLError) throw;
                    throw new UEG_Exception(ex, cBalayVidageErr);
                }
                throw new UEG_Exception(ex, cBalayVidageErr);
            }
            return Nbre;
        }
    }

    public class LigneWriter : MessageLog.IMsgHtml
    {
        public Typeligne Typeligne;
        public Int64 RefSolution;
        public TypeMessage TypeMessage;
        /// <summary>
        /// Stays at MinValue when the parameterless constructor is used, while the constructors
        /// that take only data stamp the current UTC time.
        /// </summary>
        public DateTime DateTime = DateTime.MinValue;
        public string Donnees = "";

        public LigneWriter() : base() { }

        /// <param name="Donnees"></param>

        public LigneWriter(string Donnees) : base()
        {
            this.Donnees = Donnees;
            DateTime = DateTime.UtcNow;
        }

        /// <param name="Donnees"></param>
        /// <param name="Typeligne"></param>

        public LigneWriter(string Donnees, Typeligne Typeligne)
        {
            this.Donnees = Donnees;
            this.Typeligne = Typeligne;
            DateTime = DateTime.UtcNow;
        }

        /// <param name="Donnees"></param>
        /// <param name="Typeligne"></param>
        /// <param name="DateTime"></param>
        /// <param name="RefSolution"></param>

        public LigneWriter(string Donnees, Typeligne Typeligne, DateTime DateTime, Int64 RefSolution, TypeMessage TypeMessage)
        {
            this.Donnees = Donnees;
            this.Typeligne = Typeligne;
            this.DateTime = DateTime;
            this.RefSolution = RefSolution;
            this.TypeMessage = TypeMessage;
        }

        public string ToStringForHtml(TemplateObjet.ParamsControl.IParamsValues UserParam)
        {
            switch (TypeMessage)
            {
                // Angular messages are already in display form and are returned raw. Every other
                // type is deserialized from XML as a MsgSerialliseur first; plain text is shown as text.
                case TypeMessage.Angular:
                    return this.Donnees;
                default:
                    MsgSerialliseur Msg = TemplateObjet.SerializableXml<MsgSerialliseur>.LoadFromXML(Donnees);
                    // When LoadFromXML yields null, the raw text is HTML-encoded so it shows as
                    // text, and a null Donnees becomes an empty string.
                    return Msg != null ? Msg.ToStringForHtml(UserParam) : System.Net.WebUtility.HtmlEncode(Donnees ?? "");
            }
        }
    }

    /// <summary>
    /// Adds only a default constructor to List, so it can be used wherever a named collection type
    /// of log lines is needed.
    /// </summary>
    public class LigneWriters : System.Collections.Generic.List<LigneWriter>
    {
        /// <summary>
        /// Constructeur par défaut
        /// </summary>
        public LigneWriters() : base() { }
    }
}

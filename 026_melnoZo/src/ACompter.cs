using System;
using System.Collections.Generic;
using RepGestionBase;
using TemplateObjet;
using logger;
using RepCommon;
using RepGestionBase.Replication;
using System.Data;
using NetworkLayer.Utilitaires;
using melnoZo.GestionCompter;
using ICSharpCode.SharpZipLib.Zip;
using mellaNia.Utilitaire;
using RepGestionSQL;
using NetworkLayer.Comm;
using TemplateObjet.API;
using RepGestionBase.Utilitaire;
using LogLevel = RepGestionBase.Utilitaire.Typeligne;
using LoadResources;
using Port;

namespace melnoZo
{
    /// <summary>
    /// Base of every counter type: the subclass fills VaChercher and Lecture, and this class turns
    /// the collected rows into replicated writes and keeps the run log.
    /// </summary>
    public abstract class ACompter
    {
        /// <summary>
        /// La connexion SQL courante
        /// </summary>
        protected readonly System.Data.IDbConnection _SqlConnection;
        /// <summary>
        /// L'environement du replicateur
        /// </summary>
        protected readonly RepEnvironment _RepEnvironment;
        /// <summary>
        /// Les options de connexion au compteur
        /// </summary>
        protected readonly OptionCompter _OptionCompter;
        /// <summary>
        /// Le suivie de traitement
        /// </summary>
        protected readonly ProgressTraitment _ProgressTraitment;
        /// <summary>
        /// Le writer de Log
        /// </summary>
        protected readonly LogWriter _LogWriter;

        /// <summary>
        /// Dans cette méthode il y aura la recherche des données en fonction du type de compteur.
        /// </summary>
        protected abstract void VaChercher();
        /// <summary>
        /// Dans cette méthode, il y aura le traitement en fonction du type de compteur.
        /// </summary>
        protected abstract void Lecture();

        /// <summary>
        /// Le constructeur du compteur
        /// </summary>
        /// <param name="OptionCompter">Les Options du Compteur</param>
        /// <param name="ProgressTraitment">Le suivi du traitement</param>
        /// <param name="RepEnvironment">Contexte du replicateur</param>
        /// <param name="SqlConnection">La connexion SQL</param>
        public ACompter(OptionCompter OptionCompter, ProgressTraitment ProgressTraitment, RepEnvironment RepEnvironment, IDbConnection SqlConnection)
        {
            _OptionCompter = OptionCompter;
            _ProgressTraitment = ProgressTraitment;
            _RepEnvironment = RepEnvironment;
            _SqlConnection = SqlConnection;
            // The log writer is built once per instance, so every message of one import run ends
            // up in a single log flushed by Importation.
            _LogWriter = new LogWriter(LoadPack.StringFormat("Importation automatique des passages"), TypeLogApplicatif.IPeage, RepEnvironment.Daemon.SqlPool.BaseSchema);
        }

        /// <summary>
        /// Fonction d'importation des données
        /// </summary>
        public bool Importation()
        {
            // The log is written in the finally block, so a failed run still leaves its messages
            // and the exception trace before the exception goes on to the caller.
            try
            {
                VaChercher();
            }
            catch (Exception e)
            {
                WriteException(e);
                throw;
            }
            finally
            {
                Operation myOperation = new Operation();
                myOperation.No_Magasins = new string[] { _OptionCompter.No_Magasin };
                myOperation.Instructions.Add(_LogWriter.InstructionsWrite());
                myOperation.TraitementOperation(_ProgressTraitment, _RepEnvironment, _SqlConnection);
            }
            // True means the run logged at least one line above Info; the task reads it as the
            // error flag.
            return _LogWriter.NiveauErreur != LogLevel.Info;
        }
        /// <summary>
        /// Envoie des données au replicateur avec le format EventSerialisation
        /// </summary>
        /// <param name="Liste">la liste des données à envoyer</param>
        protected virtual NoReturns Send(List<DonneeCompter> Liste)
        {
            // An empty list sends no operation and returns an empty result.
            if (Liste.Count == 0) return new NoReturns();
            //Instruction d'ajout des données
            CompterPassage CompterPassage = new CompterPassage();
            CompterPassage.AddRange(Liste);
            Instructions instWrite = CompterPassage.InstructionWrite();

            Operation myOperation = new Operation();
            myOperation.No_Magasins = new string[]{_OptionCompter.No_Magasin};
            myOperation.Instructions.Add(instWrite);
            return myOperation.TraitementOperation(_ProgressTraitment, _RepEnvironment, _SqlConnection);
        }

        /// <summary>
        /// Sauvegarde des données
        /// </summary>
        /// <param name="listeComplete">la liste des données à envoyer</param>
        protected virtual void Enregistre(List<DonneeCompter> listeComplete)
        {
            List<DonneeCompter> liste = new List<DonneeCompter>();
            // Starts at MaxValue so any row lowers it; with an empty list the query asks for rows
            // at or after MaxValue and finds none.
            DateTime tmpmin = DateTime.MaxValue;
            foreach (DonneeCompter ditem in listeComplete)
            {
                if (tmpmin > ditem.Heure) tmpmin = ditem.Heure;
            }

            // Existing counts keyed by "formatted hour-sensor id"; the first row read wins on
            // duplicates.
            Dictionary<string, int> dicheure = new Dictionary<string, int>();
            SQLDirectReader reader = new SQLDirectReader(_SqlConnection, string.Format(
                "SELECT heure, idcapteur, passage FROM compterpassage WHERE heure >= '{0}' AND no_magasin = '{1}' AND idmachine = '{2}' ",
                StringSQL.FormatSQLDateTime(tmpmin), (_OptionCompter.No_Magasin ?? "").Replace("'", "''"), _OptionCompter.IdMachine));
            reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        string heure = StringSQL.FormatSQLDateTime(SqlDataResult.DataReader.GetDateTime(0));
                        int idcapteur = SqlDataResult.DataReader.GetInt32(1);
                        int passage = SqlDataResult.DataReader.GetInt32(2);
                        string tmp = string.Format("{0}-{1}", heure, idcapteur);
                        if (!dicheure.ContainsKey(tmp)) dicheure.Add(tmp, passage);
                    }
                };
            reader.Execute(_ProgressTraitment);
            foreach (DonneeCompter ditem in listeComplete)
            {
                string tmp = string.Format("{0}-{1}", StringSQL.FormatSQLDateTime(ditem.Heure), ditem.IdCapteur);
                // A row is sent when it is new with a non-zero count, or when it differs from the
                // stored count; unchanged rows and new zero rows are dropped.
                if ((!dicheure.ContainsKey(tmp) && ditem.Passage != 0) || (dicheure.ContainsKey(tmp) && ditem.Passage != dicheure[tmp]))
                {
                    liste.Add(ditem);
                    // Sends in batches once the list passes 50 rows, so a batch holds at most 51
                    // rows.
                    if (liste.Count > 50)
                    {
                        Send(liste);
                        liste.Clear();
                    }
                }
            }
            if (liste.Count > 0) Send(liste);
        }

        /// <summary>
        /// Ecriture de messages
        /// </summary>
        /// <param name="donnee">le message à écrire</param>
        protected void Message(string donnee)
        {
            _LogWriter.Add(donnee, Typeligne.Info);
        }

        /// <summary>
        /// Ecriture de l'exception
        /// </summary>
        /// <param name="e">l'exception à écrire</param>
        public void WriteException(Exception e)
        {
            // Walks the inner exception chain so each nested cause becomes its own error line;
            // newlines become HTML breaks for the log display.
            while (e != null)
            {
                _LogWriter.Add(e.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + e.Source.Replace("\n", "<br/>") + e.StackTrace.Replace("\n", "<br/>") + "</i>", Typeligne.Error);
                e = e.InnerException;
            }
        }
    }
}

using System;
using System.Data;
using norteRo.Metier.Mouvement;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionSQL;
using TemplateObjet;

namespace mellaNia.Utilitaire
{
    /// <summary>
    /// Liaison d'un import ou d'un export avec le réplicateur : son journal (LogWriter), écrit par WriteLog
    /// dans logapplicatif (numéro gardé dans _No_LogApplicatif), et les exceptions qu'il y note. Ses lectures et
    /// écritures se font sur la connexion du traitement, le réplicateur appliquant les envois sur place.
    /// </summary>
    public class IEReplicateur : IExtracteur
    {
        protected readonly ProgressTraitment _Traitment;
        protected readonly IDbConnection _SqlConnection;
        protected readonly RepEnvironment _RepEnvironment;
        protected readonly string _No_Param_Referencier;

        public LogWriter LogWriter;
        private Common.OptionImp _OptionImp;
        public string _No_LogApplicatif = "";

        public IEReplicateur(ProgressTraitment Traitment, IDbConnection SqlConnection, RepEnvironment RepEnvironment, string No_Param_Referencier)
        {
            _Traitment = Traitment;
            _SqlConnection = SqlConnection;
            _RepEnvironment = RepEnvironment;
            _No_Param_Referencier = No_Param_Referencier;
        }

        LogWriter IExtracteur.LogWriter
        {
            get { return LogWriter; }
        }

        /// <summary>Options d'importation du référencier (param_referencier.params), lues une fois.</summary>
        public Common.OptionImp OptionImp
        {
            get { return _OptionImp ?? (_OptionImp = Common.OptionImp.Charger(_SqlConnection, _No_Param_Referencier)); }
        }

        /// <summary>Contexte du réplicateur sur la connexion de l'importation (suivi par son traitement, ou par Source).</summary>
        public ContexteMetier CreateContexteMetier()
        {
            return CreateContexteMetier(_Traitment);
        }

        public ContexteMetier CreateContexteMetier(ProgressTraitment Source)
        {
            return new ContexteReplicateur(Source, _RepEnvironment, _SqlConnection);
        }

        public InfoTables InfoTables
        {
            get { return _RepEnvironment.Daemon.SqlPool.BaseSchema; }
        }

        /// <summary>Le service n'a pas de fenêtre</summary>
        public bool Graphique
        {
            get { return false; }
        }

        public string No_Profil { get; set; } = "";

        public long ID
        {
            get { return _RepEnvironment.NUR; }
        }

        public string DonneeMoiLeNoDe(ProgressTraitment Source, string Sql)
        {
            string No = "";
            SQLDirectReader Lecteur = new SQLDirectReader(_SqlConnection, Sql);
            Lecteur.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult Resultat)
            {
                if (Resultat.DataReader.Read())
                    No = Resultat.DataReader.IsDBNull(0) ? "%nil%" : Convert.ToString(Resultat.DataReader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
            };
            Lecteur.Execute(Source);
            return No;
        }

        public NoReturns SendToReplicateur(ProgressTraitment Source, Instruction Instruction)
        {
            return SendToReplicateur(Source, new Instructions { Instruction });
        }

        public NoReturns SendToReplicateur(ProgressTraitment Source, Instructions Instructions)
        {
            Operation Op = new Operation();
            Op.Instructions.Add(Instructions);
            return Op.TraitementOperation(Source, _RepEnvironment, _SqlConnection);
        }

        public NoReturns SendToReplicateur(ProgressTraitment Source, string Traitement, ParameCaisse Param)
        {
            if (Traitement != "MAJVTE")
                throw new ArgumentException(Traitement);
            return new MAJJournee(Source, _RepEnvironment, _SqlConnection, Param).MettreAJour();
        }

        public void Message(string Message)
        {
            LogWriter.Add(Message, Typeligne.Information);
        }

        /// <summary>
        /// Note l'exception (et ses causes) au journal comme erreur.
        /// </summary>
        public void WriteException(Exception Ex)
        {
            for (; Ex != null; Ex = Ex.InnerException)
                LogWriter.Add(Ex.Message, Typeligne.Erreur);
        }

        /// <summary>
        /// Ecrit le journal par le réplicateur : l'en-tête la première fois, puis les lignes ajoutées depuis.
        /// </summary>
        public void WriteLog(ProgressTraitment Traitment)
        {
            Operation Op = new Operation();
            Op.Instructions.Add(LogWriter.InstructionsWrite());
            NoReturns Retours = Op.TraitementOperation(Traitment ?? _Traitment, _RepEnvironment, _SqlConnection);
            if (string.IsNullOrEmpty(LogWriter.No_LogApplicatif))
                LogWriter.No_LogApplicatif = Retours.ReturnNo_Interne(LogWriter.TableEntete);
            LogWriter.LigneWriters.Clear();
            _No_LogApplicatif = LogWriter.No_LogApplicatif;
        }
    }
}

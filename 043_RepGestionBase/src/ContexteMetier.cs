using System;
using System.Data;
using System.IO;
using IOLicence;
using logger;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    /// <summary>
    /// Contexte d'un traitement métier : son suivi (ProgressTraitment, Logs), la base (Pool), l'utilisateur
    /// (UserParam, Rights), la session (magasin, caisse, licence, réplicateur) et l'écriture par le réplicateur
    /// (SendToReplicateur, transactions), que chaque sorte de contexte réalise.
    /// </summary>
    public abstract class ContexteMetier
    {
        public readonly ProgressTraitment ProgressTraitment;
        public readonly ISqlConnectionsPool Pool;
        public readonly IParamsValues UserParam;
        public readonly Rights Rights;
        public readonly bool TestingMode;
        public readonly string RepNoMagasin;
        public readonly short RepCaisse;
        public readonly global::IOLicence.IOLicence IOLicence;
        public readonly int NoReplicateur;
        public readonly bool IsTLR;
        public readonly bool IsAdmin;
        public readonly int NUR;
        public readonly bool IsIsolated;
        public readonly string macHash;
        protected int _Compteur;

        protected ContexteMetier(ProgressTraitment ProgressTraitment, ISqlConnectionsPool Pool, IParamsValues UserParam, Rights Rights, bool TestingMode,
            string RepNoMagasin, short RepCaisse, global::IOLicence.IOLicence IOLicence, int NoReplicateur, bool IsTLR, bool IsAdmin, int NUR, bool IsIsolated, string macHash)
        {
            this.ProgressTraitment = ProgressTraitment;
            this.Pool = Pool;
            this.UserParam = UserParam;
            this.Rights = Rights;
            this.TestingMode = TestingMode;
            this.RepNoMagasin = RepNoMagasin;
            this.RepCaisse = RepCaisse;
            this.IOLicence = IOLicence;
            this.NoReplicateur = NoReplicateur;
            this.IsTLR = IsTLR;
            this.IsAdmin = IsAdmin;
            this.NUR = NUR;
            this.IsIsolated = IsIsolated;
            this.macHash = macHash;
        }

        public ULog Logs
        {
            get { return ProgressTraitment.Logs; }
        }

        /// <summary>
        /// La connexion du contexte quand il en tient une (contexte lié à une connexion), sinon null.
        /// </summary>
        public virtual IDbConnection SqlConnection
        {
            get { return Pool is SqlDirectConnection ? ((SqlDirectConnection)Pool).Connection : null; }
        }

        /// <summary>
        /// Lit Sql et appelle Traitement pour chaque ligne.
        /// </summary>
        public void SQLReader(string Sql, Action<SQLReaderResult> Traitement)
        {
            SQLReader(Sql, delegate(SQLDirectReader Reader, SQLReaderResult Resultat)
            {
                while (Resultat.DataReader.Read())
                {
                    Reader.CancelCheck();
                    Traitement(Resultat);
                }
            });
        }

        /// <summary>
        /// Exécute Sql (instruction sans lecture de lignes) sur la base du contexte.
        /// </summary>
        public void SQLReader(string Sql)
        {
            new SQLDirectReader(Pool, Sql).Execute(ProgressTraitment);
        }

        /// <summary>
        /// Lit Sql et passe le lecteur ouvert à Traitement.
        /// </summary>
        public void SQLReader(string Sql, SQLDirectReader.DataTraitmentEventHandler Traitement)
        {
            SQLDirectReader Reader = new SQLDirectReader(Pool, Sql);
            Reader.DatasTraitment += Traitement;
            Reader.Execute(ProgressTraitment);
        }

        /// <summary>
        /// Prend une connexion et passe la lecture (Reader.SQLConnection) à Traitement.
        /// </summary>
        public void SQLReader(SQLDirectReader.RawTraitementEventHandler Traitement)
        {
            SQLDirectReader Reader = new SQLDirectReader(Pool);
            Reader.RawTraitement += Traitement;
            Reader.Execute(ProgressTraitment);
        }

        /// <summary>
        /// Filtre de l'utilisateur du contexte (son filtre de profil imposé), à appliquer aux requêtes.
        /// </summary>
        public Filters.UserFilterComponent CreateFilter()
        {
            return new Filters.UserFilterComponent(this, UserParam == null ? "" : UserParam.XmlFilter);
        }

        /// <summary>
        /// Fait écrire un lot par le réplicateur ; rend les clés reçues par ses insertions.
        /// </summary>
        public abstract NoReturns SendToReplicateur(Instructions Instructions, RepPriorities RepPriorities = RepPriorities.Normal, JobTypes JobTypes = JobTypes.Standard, string[] No_Magasins = null, bool Differee = false);

        public NoReturns SendToReplicateur(Instruction Instruction, RepPriorities RepPriorities = RepPriorities.Normal, JobTypes JobTypes = JobTypes.Standard, string[] No_Magasins = null, bool Differee = false)
        {
            return SendToReplicateur(new Instructions { Instruction }, RepPriorities, JobTypes, No_Magasins, Differee);
        }

        public abstract NoReturns SendToReplicateur(RepJob Job);

        /// <summary>
        /// Dépose un fichier dans la zone d'échange du réplicateur ; rend son nom là-bas.
        /// </summary>
        public abstract string SendFilesToReplicateur(string filename, string filename_to = null);

        public abstract string SendFilesToReplicateur(Stream data, string filename_to = null);

        /// <summary>
        /// Met un travail en file sur le service de réplication, à exécuter à partir de executionDate (tout de suite par défaut).
        /// </summary>
        public abstract void EnqueueWork(RepCommon.RepQueuedWork Work, DateTime executionDate = default(DateTime));

        public abstract bool IsTransaction { get; }

        /// <summary>
        /// Ouvre (ou reprend, en comptant) la transaction du contexte : les envois suivants ne sont écrits qu'au
        /// dernier Commit, tous ou aucun.
        /// </summary>
        public abstract ContexteTransaction Transaction();

        public abstract NoReturns Commit();

        public abstract void RollBack();

        /// <summary>
        /// Contexte lié à une connexion prise pour lui seul, rendue par UnLock.
        /// </summary>
        public abstract ContexteMetier LockContexteMetier();

        public abstract void UnLock();
    }
}

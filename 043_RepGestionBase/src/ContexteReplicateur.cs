/*
 * Applies a context's writes straight to its own database connection. SendToReplicateur wraps
 * instructions into a local RepJob, and Operation.TraitementOperation applies it on _SqlConnection
 * under _Mutex. Transaction() starts one database transaction on the first call and only counts
 * nesting after that. The outermost Commit commits, raises EvReload and then EvCloture, and
 * returns the keys collected from every send made meanwhile. UseLog turns log entries added inside
 * a using block into an application log, sent the same way. LockContexteMetier builds a sibling
 * context on a fresh pool connection, which UnLock hands back.
 */
using System;
using System.Data;
using System.IO;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// Contexte d'un travail exécuté par le réplicateur lui-même, sur une connexion à sa base : les envois sont
    /// appliqués directement (Operation.TraitementOperation) ; une transaction du contexte est une transaction de
    /// la base, validée au dernier Commit.
    /// </summary>
    public class ContexteReplicateur : ContexteMetier
    {
        public readonly RepEnvironment RepEnvironment;
        private readonly IDbConnection _SqlConnection;
        private readonly object _Mutex = new object();
        private IDbTransaction _Transaction;
        private ContexteTransaction _ContexteTransaction;
        /// <summary>
        /// Non-null only while a transaction is open. It collects each send's returned keys so
        /// Commit can pass all of them to the events.
        /// </summary>
        private NoReturns _Retours;
        /// <summary>
        /// Set only on contexts made by LockContexteMetier. UnLock on any other context does
        /// nothing, because that context does not own its connection.
        /// </summary>
        private bool _Verrouille;

        /// <summary>
        /// The base gets a SqlDirectConnection wrapping this same connection, so the inherited
        /// SQLReader calls run on it too. The base also gets cash register 0, not admin, no testing
        /// mode, NUR as both replicator number and NUR, and an empty macHash.
        /// </summary>
        public ContexteReplicateur(ProgressTraitment ProgressTraitment, RepEnvironment RepEnvironment, IDbConnection SqlConnection)
            : base(ProgressTraitment, new SqlDirectConnection(RepEnvironment.Daemon.SqlPool, SqlConnection), RepEnvironment.UserParams, RepEnvironment.Rights, false,
                   RepEnvironment.NoMagasin, 0, RepEnvironment.Daemon.Licence, RepEnvironment.NUR, RepEnvironment.Daemon.IsTLR, false, RepEnvironment.NUR, RepEnvironment.Daemon.IsIsolated, "")
        {
            this.RepEnvironment = RepEnvironment;
            _SqlConnection = SqlConnection;
        }

        public ReplicationDaemon Daemon
        {
            get { return RepEnvironment.Daemon; }
        }

        /// <summary>Un nouveau fichier temporaire du service (ReplicationDaemon.GetNewTmpFilename)</summary>
        public string GetTempFilename()
        {
            return RepEnvironment.Daemon.GetNewTmpFilename();
        }

        public override IDbConnection SqlConnection
        {
            get { return _SqlConnection; }
        }

        public override NoReturns SendToReplicateur(Instructions Instructions, RepPriorities RepPriorities = RepPriorities.Normal, JobTypes JobTypes = JobTypes.Standard, string[] No_Magasins = null, bool Differee = false)
        {
            // A null store list becomes an empty array.
            Operation Op = new Operation { Instructions = Instructions, No_Magasins = No_Magasins ?? new string[0], Priority = RepPriorities };
            return SendToReplicateur(new RepJob(Op, JobTypes, RepJob.OperationWay.Local));
        }

        /// <summary>
        /// Journal applicatif (logapplicatif, type TacheCron) d'un traitement : ce que le journal du contexte reçoit
        /// jusqu'à la fin du bloc using y est écrit par le réplicateur. Etape : le libellé ouvre une étape du journal ;
        /// Journal : écrire le logapplicatif ; SurErreurSeulement : seulement s'il y a eu avertissement ou erreur ;
        /// Differee : envoi différé ; No_Magasins : magasins de l'envoi.
        /// </summary>
        public IDisposable UseLog(string Libelle, bool Etape, bool Journal, bool SurErreurSeulement, bool Differee, string[] No_Magasins)
        {
            // Records the entry count now, so only entries added inside the block are written. For
            // example, with 12 entries at the start and 15 at disposal, entries 12 to 14 are
            // written. Math.Min guards against a log that has since shrunk.
            int Debut = Logs.Entries.Length;
            IDisposable Step = Etape ? Logs.DoAndLog(Libelle) : null;
            return new FinLog(delegate
            {
                if (Step != null) Step.Dispose();
                if (!Journal) return;
                logger.ULog.Entry[] Entries = Logs.Entries;
                Utilitaire.LogWriter Writer = new Utilitaire.LogWriter(Libelle, Utilitaire.TypeLogApplicatif.TacheCron, Daemon.SqlPool.BaseSchema);
                bool Alerte = false;
                for (int i = Math.Min(Debut, Entries.Length); i < Entries.Length; i++)
                {
                    logger.ULog.Entry E = Entries[i];
                    Utilitaire.Typeligne Niveau = E.Niveau == logger.ULog.Niveau.Error ? Utilitaire.Typeligne.Erreur
                        : E.Niveau == logger.ULog.Niveau.Warning ? Utilitaire.Typeligne.Attention : Utilitaire.Typeligne.Log;
                    // Any error or warning copied sets Alerte. With SurErreurSeulement, a block
                    // that logged only plain lines sends nothing.
                    Alerte |= Niveau != Utilitaire.Typeligne.Log;
                    Writer.Add(E.Message, Niveau);
                }
                if (!SurErreurSeulement || Alerte)
                    SendToReplicateur(Writer.InstructionsWrite(), RepPriorities.Normal, JobTypes.Standard, No_Magasins, Differee);
            });
        }

        /// <summary>
        /// Clears _Fin before running it, so a second Dispose does nothing and the log is sent at
        /// most once.
        /// </summary>
        private class FinLog : IDisposable
        {
            private Action _Fin;
            public FinLog(Action Fin) { _Fin = Fin; }
            public void Dispose()
            {
                Action Fin = _Fin;
                _Fin = null;
                if (Fin != null) Fin();
            }
        }

        public override NoReturns SendToReplicateur(RepJob Job)
        {
            // Serialises operations on the single connection and the update of _Retours.
            lock (_Mutex)
            {
                NoReturns Retours = Job.Operation.TraitementOperation(ProgressTraitment, RepEnvironment, _SqlConnection);
                // Outside a transaction, _Retours is null and the keys are only returned to the
                // caller.
                if (_Retours != null) _Retours.Add(Retours);
                return Retours;
            }
        }

        /// <summary>
        /// Copie le fichier dans la zone d'échange du service (sous un nouveau nom s'il est donné) ; rend ce nom.
        /// </summary>
        public override string SendFilesToReplicateur(string filename, string filename_to = null)
        {
            string Nom = filename_to ?? Path.GetFileName(filename);
            // The overwrite flag replaces any file of the same name already in the zone.
            File.Copy(filename, Path.Combine(Daemon.Config.ZonePath, Nom), true);
            return Nom;
        }

        public override string SendFilesToReplicateur(Stream data, string filename_to = null)
        {
            // Without a target name, the file gets a fresh GUID string as its name.
            string Nom = filename_to ?? Guid.NewGuid().ToString();
            using (FileStream Sortie = File.Create(Path.Combine(Daemon.Config.ZonePath, Nom))) data.CopyTo(Sortie);
            return Nom;
        }

        public override void EnqueueWork(RepCommon.RepQueuedWork Work, DateTime executionDate = default(DateTime))
        {
            // The default date leaves the work's own ExecutionDate untouched.
            if (executionDate != default(DateTime)) Work.ExecutionDate = executionDate;
            Daemon.EnqueueWork(Work);
        }

        public override bool IsTransaction
        {
            get { return _ContexteTransaction != null; }
        }

        public override ContexteTransaction Transaction()
        {
            lock (_Mutex)
            {
                // Only the outermost call begins the database transaction and resets the key list
                // and _Compteur.
                if (_ContexteTransaction == null)
                {
                    _Transaction = _SqlConnection.BeginTransaction();
                    _ContexteTransaction = new ContexteTransaction { TransactionName = Guid.NewGuid().ToString("N") };
                    _Retours = new NoReturns();
                    _Compteur = 0;
                }
                // Each call raises the nesting count, and each one needs a matching Commit.
                _ContexteTransaction.Cpt++;
                return _ContexteTransaction;
            }
        }

        public override NoReturns Commit()
        {
            ContexteTransaction Fermee = null;
            ContextEventCommitArgs Evt = null;
            lock (_Mutex)
            {
                if (_ContexteTransaction == null) throw new InvalidOperationException("Aucune transaction ouverte");
                // Inner commits write nothing and return an empty NoReturns. For example, two
                // Transaction() calls give Cpt 2: the first Commit drops it to 1 and returns
                // empty, and the second reaches 0 and commits.
                if (--_ContexteTransaction.Cpt > 0) return new NoReturns();
                try
                {
                    _Transaction.Commit();
                    Evt = new ContextEventCommitArgs(_Retours);
                    Fermee = _ContexteTransaction;
                    Fermee.OnEvReload(Evt);
                }
                finally
                {
                    _Transaction = null;
                    _ContexteTransaction = null;
                    _Retours = null;
                }
            }
            // Raised after the state is cleared, so IsTransaction is already false for its
            // handlers, unlike for EvReload handlers.
            Fermee.OnEvCloture(Evt);
            return Evt.NoReturns;
        }

        /// <summary>
        /// Abandons the whole transaction whatever the nesting count. Calling it with no
        /// transaction open only resets the fields.
        /// </summary>
        public override void RollBack()
        {
            lock (_Mutex)
            {
                try
                {
                    if (_Transaction != null) _Transaction.Rollback();
                }
                finally
                {
                    _Transaction = null;
                    _ContexteTransaction = null;
                    _Retours = null;
                }
            }
        }

        public override ContexteMetier LockContexteMetier()
        {
            // The new context shares the progress and environment but takes its own pool
            // connection, which it must release with UnLock.
            return new ContexteReplicateur(ProgressTraitment, RepEnvironment, Daemon.SqlPool.GetConnection(ProgressTraitment)) { _Verrouille = true };
        }

        public override void UnLock()
        {
            if (_Verrouille) Daemon.SqlPool.Delock(_SqlConnection);
        }
    }
}

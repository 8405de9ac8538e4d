/*
 * A ContexteMetier over a given pool that can only read. Every override that sends to the
 * replicator, queues work, opens a transaction, commits or rolls back throws
 * NotSupportedException. IsTransaction is always false. Locking returns the same instance, and
 * unlocking does nothing.
 */
using System;
using System.IO;
using global::IOLicence;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using RepCommon.Constantes;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Magasin.Tests.Reports
{
    /// <summary>Contexte métier de lecture seule sur la base de test : les écritures ne sont pas pour ces tests.</summary>
    internal class ContexteDeTest : ContexteMetier
    {
        /// <summary>
        /// Each context gets its own ProgressTraitment and an empty ParamsValues.
        /// </summary>
        public ContexteDeTest(ISqlConnectionsPool Pool)
            : base(new ProgressTraitment(null, "test"), Pool, new ParamsValues(), new Rights(true), true, "1", 0, null, 0, false, false, 0, false, "")
        {
        }

        public override NoReturns SendToReplicateur(Instructions Instructions, RepPriorities RepPriorities = RepPriorities.Normal, JobTypes JobTypes = JobTypes.Standard, string[] No_Magasins = null, bool Differee = false) { throw new NotSupportedException(); }
        public override NoReturns SendToReplicateur(RepJob Job) { throw new NotSupportedException(); }
        public override string SendFilesToReplicateur(string filename, string filename_to = null) { throw new NotSupportedException(); }
        public override string SendFilesToReplicateur(Stream data, string filename_to = null) { throw new NotSupportedException(); }
        public override void EnqueueWork(RepCommon.RepQueuedWork Work, DateTime executionDate = default(DateTime)) { throw new NotSupportedException(); }
        public override bool IsTransaction { get { return false; } }
        public override ContexteTransaction Transaction() { throw new NotSupportedException(); }
        public override NoReturns Commit() { throw new NotSupportedException(); }
        public override void RollBack() { throw new NotSupportedException(); }
        /// <summary>
        /// No separate locked context is made: code that locks and then unlocks keeps working on
        /// this instance.
        /// </summary>
        public override ContexteMetier LockContexteMetier() { return this; }
        public override void UnLock() { }
    }
}

using System;
using RepGestionBase.Replication;

namespace RepGestionBase
{
    /// <summary>
    /// Fin d'une transaction validée : les clés reçues par ses insertions.
    /// </summary>
    public class ContextEventCommitArgs : EventArgs
    {
        public readonly NoReturns NoReturns;

        public ContextEventCommitArgs(NoReturns NoReturns)
        {
            this.NoReturns = NoReturns ?? new NoReturns();
        }
    }

    /// <summary>
    /// Transaction ouverte d'un contexte métier : son nom, son compteur d'imbrication (un Commit par Transaction()),
    /// EvReload levé à la validation (contexte encore verrouillé), EvCloture après.
    /// </summary>
    public class ContexteTransaction
    {
        public string TransactionName;
        public int Cpt;

        public event EventHandler<ContextEventCommitArgs> EvCloture;
        public event EventHandler<ContextEventCommitArgs> EvReload;

        public void OnEvCloture(ContextEventCommitArgs Args)
        {
            if (EvCloture != null) EvCloture(this, Args);
        }

        public void OnEvReload(ContextEventCommitArgs Args)
        {
            if (EvReload != null) EvReload(this, Args);
        }
    }
}

using System;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Événement d'un objet métier : le contexte du chargement ou de la sauvegarde, et après une sauvegarde les clés reçues.
    /// </summary>
    public class MetierEventArgs : EventArgs
    {
        public readonly ContexteMetier ContexteMetier;
        public NoReturns NoReturns;

        public MetierEventArgs(ContexteMetier ContexteMetier, NoReturns NoReturns = null)
        {
            this.ContexteMetier = ContexteMetier;
            this.NoReturns = NoReturns;
        }
    }
}

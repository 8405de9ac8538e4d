/*
 * Carries a replicator NoReturns answer, and optionally the Traitment that wrote it, to save-event
 * handlers; the one-argument constructor leaves WritingTraitment null.
 */
using DesignProgress;

namespace TemplateRecord
{
    public class EventArgsNoReturns : System.EventArgs
    {
        public RepGestionBase.Replication.NoReturns NoReturns;
        public Traitment WritingTraitment;

        public EventArgsNoReturns()
            : base()
        { }
        public EventArgsNoReturns(RepGestionBase.Replication.NoReturns NoReturns, Traitment WritingTraitment)
            : base()
        {
            this.NoReturns = NoReturns;
            this.WritingTraitment = WritingTraitment;
        }
        public EventArgsNoReturns(RepGestionBase.Replication.NoReturns NoReturns)
        {
            this.NoReturns = NoReturns;
            this.WritingTraitment = null;
        }
    }
}

using System.Collections;
using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Lot d'instructions rendu par une écriture (InstructionWrite), complété puis envoyé au réplicateur, qui en rend
    /// les clés (NoReturns). Se convertit dans les deux sens avec Instructions, sans copie.
    /// </summary>
    public class InstructionsWithResults : IEnumerable<Instruction>
    {
        private readonly Instructions _Instructions;

        public InstructionsWithResults(Instructions Instructions)
        {
            _Instructions = Instructions ?? new Instructions();
        }

        public int Count
        {
            get { return _Instructions.Count; }
        }

        public void Add(Instruction Instruction)
        {
            _Instructions.Add(Instruction);
        }

        public void Clear()
        {
            _Instructions.Clear();
        }

        public static implicit operator InstructionsWithResults(Instructions Instructions)
        {
            return new InstructionsWithResults(Instructions);
        }

        public static implicit operator Instructions(InstructionsWithResults Lot)
        {
            return Lot == null ? null : Lot._Instructions;
        }

        public IEnumerator<Instruction> GetEnumerator()
        {
            return _Instructions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    public partial class TLigVte
    {
        /// <summary>
        /// Instructions écrites avec la vente, filles de son instruction (une insertion comme une mise à jour y
        /// reçoit no_ligvte) : le colis expédié qu'elle facture, par exemple.
        /// </summary>
        [NonWrited]
        [NonReaded]
        public Instructions InstructionsToRender = null;

        private void RendreInstructions()
        {
            if (InstructionsToRender == null || Instruction == null) return;
            foreach (Instruction i in InstructionsToRender)
                if (i is InstructionUpdate) i.Completer(Instruction.GetMagicField("no_ligvte"));
            Instruction.Instructions.AddRange(InstructionsToRender);
        }

        /// <summary>
        /// Un débit sans numéro (N_Debit vide) s'écrit avec n_debit NULL ; inséré, il reçoit le numéro que le
        /// réplicateur calcule pour sa journée de vente (AutoCode, comme MetierDebit). Un numéro donné (débit importé)
        /// reste le sien.
        /// </summary>
        public override void AutoFields(Fields Fields)
        {
            base.AutoFields(Fields);
            Field f = Fields.ReturnObject("n_debit");
            bool SansNumero = f != null && f.Value as string == "";
            if (SansNumero) Fields[Fields.IndexOf(f)] = new Field("n_debit", System.DBNull.Value);
            _AutoCalCul = SansNumero ? new AutoCalCul[] { new AutoCode("n_debit", "no_entvte") } : new AutoCalCul[0];
        }
    }
}

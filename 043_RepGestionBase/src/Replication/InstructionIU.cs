using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Écriture d'une ligne par ses champs : insertion (InstructionInsert) ou mise à jour (InstructionUpdate,
    /// InstructionUpdateWithCondition).
    /// ForceUpdateMaster : l'écriture réécrit aussi la ligne maître (l'instruction mère), pour qu'elle soit reprise avec elle.
    /// MAJUpdate (vrai d'office) : une mise à jour date aussi la ligne (t_lastmaj = maintenant) quand la table a cette
    /// colonne ; faux pour une mise à jour technique qui ne doit pas la faire passer pour modifiée.
    /// </summary>
    public abstract class InstructionIU : Instruction
    {
        public bool ForceUpdateMaster;
        public bool MAJUpdate = true;

        protected InstructionIU(string Table, IEnumerable<Field> Fields)
            : base(Table, Fields)
        {
        }

        /// <summary>
        /// Affectations SQL des champs, et de t_lastmaj si MAJUpdate le demande.
        /// </summary>
        protected List<string> Affectations(ContexteApplication Contexte)
        {
            bool Dater = MAJUpdate && Fields.ReturnObject("t_lastmaj") == null && Contexte.AColonne(_Table.Trim(), "t_lastmaj");
            List<string> Sets = new List<string>();
            foreach (Field F in Fields) Sets.Add(Affectation(Contexte, F));
            if (Dater) Sets.Add("t_lastmaj = now()");
            return Sets;
        }

        protected virtual string Affectation(ContexteApplication Contexte, Field F)
        {
            return F.UpdateSQL(Contexte);
        }
    }
}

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
        private static readonly Dictionary<string, bool> _DateMaj = new Dictionary<string, bool>();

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
            // DateMaj passe avant les paramètres : sa lecture prend une commande à elle et en rouvre une.
            bool Dater = MAJUpdate && Fields.ReturnObject("t_lastmaj") == null && DateMaj(Contexte);
            List<string> Sets = new List<string>();
            foreach (Field F in Fields) Sets.Add(Affectation(Contexte, F));
            if (Dater) Sets.Add("t_lastmaj = now()");
            return Sets;
        }

        protected virtual string Affectation(ContexteApplication Contexte, Field F)
        {
            return F.UpdateSQL(Contexte);
        }

        private bool DateMaj(ContexteApplication Contexte)
        {
            string Table = _Table.Trim().ToLowerInvariant();
            bool Avec;
            lock (_DateMaj)
                if (_DateMaj.TryGetValue(Table, out Avec)) return Avec;
            Contexte.Commande();
            Avec = Contexte.ExecuteRetour(string.Format("SELECT count(*) AS n FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = {0} AND column_name = 't_lastmaj'", Contexte.Parametre(Table)), "n") != "0";
            Contexte.Commande();
            lock (_DateMaj) _DateMaj[Table] = Avec;
            return Avec;
        }
    }
}

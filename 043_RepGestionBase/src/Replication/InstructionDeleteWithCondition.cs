/*
 * Deletes the rows matching the Where text, completed by the inherited Condition helper with the
 * values of the Conditions fields.
 */
namespace RepGestionBase.Replication
{
    /// <summary>
    /// DELETE des lignes répondant à une condition SQL dont {0}, {1}... sont les valeurs des champs Conditions.
    /// </summary>
    public class InstructionDeleteWithCondition : Instruction
    {
        public string Where;
        public Field[] Conditions;

        public InstructionDeleteWithCondition(string Table, string Where, params Field[] Conditions)
            : base(Table, null)
        {
            this.Where = Where;
            // A null array becomes empty, so Condition always gets a list.
            this.Conditions = Conditions ?? new Field[0];
        }

        /// <summary>
        /// Chains with no condition fields, so Where is used without any values; only Erreur is set
        /// here.
        /// </summary>
        public InstructionDeleteWithCondition(string Table, string Where, bool Erreur)
            : this(Table, Where)
        {
            this.Erreur = Erreur;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            return Contexte.Execute(string.Format("DELETE FROM {0} WHERE {1}", _Table, Condition(Contexte, Where, Conditions)));
        }
    }
}

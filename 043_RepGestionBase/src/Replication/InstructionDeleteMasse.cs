/*
 * Builds and runs a mass DELETE. With no Where, it deletes the rows whose key column is in the
 * No_Internes list. Otherwise it uses the Where text, where {0} becomes that list and {1}, {2}...
 * become the Conditions values.
 */
using System.Collections;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// DELETE en masse : les lignes dont la clé est dans No_Internes, ou, avec une condition, celles qui y
    /// répondent ({0} : la liste No_Internes, {1}, {2}... : les valeurs des champs Conditions).
    /// </summary>
    public class InstructionDeleteMasse : Instruction
    {
        public IEnumerable No_Internes;
        public string Where;
        public Field[] Conditions;

        public InstructionDeleteMasse(string Table, IEnumerable No_Internes)
            : this(Table, No_Internes, null)
        {
        }

        public InstructionDeleteMasse(string Table, IEnumerable No_Internes, string Where, params Field[] Conditions)
            : base(Table, null)
        {
            this.No_Internes = No_Internes;
            this.Where = Where;
            // A null Conditions becomes an empty array, so Ecrire can read Conditions.Length
            // safely.
            this.Conditions = Conditions ?? new Field[0];
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            string Liste = StringSQL.GenerationIN(No_Internes);
            if (string.IsNullOrEmpty(Where))
                return Contexte.Execute(string.Format("DELETE FROM {0} WHERE {1} IN({2})", _Table, NoInterneColonne, Liste));
            // Slot 0 stays null, so Conditions[0] lines up with {1}, Conditions[1] with {2}, and
            // so on.
            Field[] Valeurs = new Field[Conditions.Length + 1];
            Conditions.CopyTo(Valeurs, 1);
            string Sql = Condition(Contexte, Where.Replace("{0}", "\u0001"), Valeurs).Replace("\u0001", Liste);
            return Contexte.Execute(string.Format("DELETE FROM {0} WHERE {1}", _Table, Sql));
        }
    }
}

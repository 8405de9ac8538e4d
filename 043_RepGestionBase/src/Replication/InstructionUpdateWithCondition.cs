using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE des lignes répondant à une condition SQL dont {0}, {1}... sont les valeurs des champs Conditions
    /// (passées en paramètres). Ne toucher aucune ligne n'est pas un échec : la condition peut n'en retenir aucune
    /// (remise à zéro des lignes d'un magasin d'inventaire qui n'en a pas encore).
    /// </summary>
    public class InstructionUpdateWithCondition : InstructionIU
    {
        public string Where;
        public Field[] Conditions;

        public InstructionUpdateWithCondition(string Table, IEnumerable<Field> Fields, string Where, params Field[] Conditions)
            : base(Table, Fields)
        {
            this.Where = Where;
            this.Conditions = Conditions ?? new Field[0];
        }

        public InstructionUpdateWithCondition(string Table, Field Field, string Where, params Field[] Conditions)
            : this(Table, new[] { Field }, Where, Conditions)
        {
        }

        /// <summary>
        /// Erreur : comme InstructionDeleteWithCondition, faux laisse le lot continuer quand la mise à jour échoue.
        /// </summary>
        public InstructionUpdateWithCondition(string Table, IEnumerable<Field> Fields, string Where, bool Erreur)
            : this(Table, Fields, Where)
        {
            this.Erreur = Erreur;
        }

        public InstructionUpdateWithCondition(string Table, Field Field, string Where, Field Condition, bool Erreur)
            : this(Table, new[] { Field }, Where, Condition)
        {
            this.Erreur = Erreur;
        }

        public InstructionUpdateWithCondition(string Table, IEnumerable<Field> Fields, string Where, Field[] Conditions, bool Erreur)
            : this(Table, Fields, Where, Conditions)
        {
            this.Erreur = Erreur;
        }

        /// <summary>
        /// Mise à jour des lignes dont la colonne du dernier champ vaut sa valeur, par les champs qui le précèdent.
        /// </summary>
        public InstructionUpdateWithCondition(string Table, params Field[] Fields)
            : this(Table, new List<Field>(Fields).GetRange(0, Fields.Length - 1), Fields[Fields.Length - 1].Name + " = {0}", Fields[Fields.Length - 1])
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            List<string> Sets = Affectations(Contexte);
            return Contexte.Execute(string.Format("UPDATE {0} SET {1} WHERE {2}", _Table, string.Join(", ", Sets), Condition(Contexte, Where, Conditions)));
        }
    }
}

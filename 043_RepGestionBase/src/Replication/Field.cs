using System;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Un champ écrit par une instruction : nom de colonne et valeur (null : NULL).
    /// </summary>
    public class Field
    {
        public string Name;
        public object Value;

        public Field(string Name, object Value)
        {
            this.Name = Name;
            this.Value = Value;
        }

        /// <summary>
        /// Valeur effective au moment de l'application (les champs magiques la prennent du lot) ; "%nil%" vaut NULL.
        /// </summary>
        public virtual object GetValue(ContexteApplication Contexte)
        {
            return Value as string == "%nil%" ? null : Value;
        }

        /// <summary>
        /// Expression SQL de la valeur dans un INSERT.
        /// </summary>
        public virtual string InsertSQL(ContexteApplication Contexte)
        {
            return Contexte.Parametre(GetValue(Contexte));
        }

        /// <summary>
        /// Affectation SQL dans un UPDATE.
        /// </summary>
        public virtual string UpdateSQL(ContexteApplication Contexte)
        {
            return Name + " = " + Contexte.Parametre(GetValue(Contexte));
        }

        public override string ToString()
        {
            return Name + " = " + Convert.ToString(Value);
        }
    }
}

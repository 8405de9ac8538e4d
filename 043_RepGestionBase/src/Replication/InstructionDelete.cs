/*
 * Deletes one row by its internal key: the constructor turns the key into a Field, and Ecrire
 * reads the key's value through the context and sends it as a parameter.
 */
namespace RepGestionBase.Replication
{
    /// <summary>
    /// DELETE de la ligne de clé No_Interne (no_&lt;table&gt;).
    /// </summary>
    public class InstructionDelete : Instruction
    {
        public Field No_Interne;

        public InstructionDelete(string Table, object No_Interne)
            : base(Table, null)
        {
            // A Field is kept as is. A MagicNumber becomes a MagicField with an empty value, so it
            // resolves to the key of the row inserted earlier, else NULL.
            this.No_Interne = No_Interne as Field ?? new MagicField(NoInterneColonne, No_Interne is MagicNumber ? "" : No_Interne, No_Interne as MagicNumber);
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            return Contexte.Execute(string.Format("DELETE FROM {0} WHERE {1} = {2}", _Table, NoInterneColonne, Contexte.Parametre(No_Interne.GetValue(Contexte))));
        }
    }
}

using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Retrait de la ligne de clé No_Interne : sa colonne quarantaine prend la valeur Type ; Type PAS (0) la
    /// supprime vraiment (DELETE), comme CMetier.InstructionDelete.
    /// </summary>
    public class InstructionQuarantaine : InstructionDelete
    {
        public TypeQuarantaine Type;

        public InstructionQuarantaine(string Table, object No_Interne, TypeQuarantaine Type)
            : base(Table, No_Interne)
        {
            this.Type = Type;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            if (Type == TypeQuarantaine.PAS) return base.Ecrire(Contexte);
            Contexte.Commande();
            return Contexte.Execute(string.Format("UPDATE {0} SET quarantaine = {2} WHERE {1} = {3}", _Table, NoInterneColonne, Contexte.Parametre((int)Type), Contexte.Parametre(No_Interne.GetValue(Contexte))));
        }
    }
}

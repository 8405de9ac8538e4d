namespace RepGestionBase.Replication
{
    /// <summary>
    /// Retour d'un bon en caisse : un retour de plus (n_retour) à la date du jour (date_retour).
    /// </summary>
    public class InstMajBon : InstructionUpdate
    {
        public InstMajBon(object No_Bon)
            : base("bon", new Field[0], No_Bon)
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            return Contexte.Execute(string.Format("UPDATE bon SET n_retour = COALESCE(n_retour, 0) + 1, date_retour = now() WHERE no_bon = {0}", Contexte.Parametre(No_Interne.GetValue(Contexte))));
        }
    }
}

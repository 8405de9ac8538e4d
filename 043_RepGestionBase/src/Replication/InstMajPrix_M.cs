namespace RepGestionBase.Replication
{
    /// <summary>
    /// Prix d'achat dans une autre monnaie (pamonnaies) des articles d'un modèle dans un magasin : prix hors frais
    /// (PA_HC, laissé tel quel à zéro) et prix d'achat ; la ligne de la monnaie est créée au besoin.
    /// </summary>
    public class InstMajPrix_M : Instruction
    {
        public InstMajPrix_M(string No_Critmod, string No_Magasin, decimal PA_HC, decimal PA, string No_Monnaies)
            : base("pamonnaies", new[] { new Field("no_critmod", No_Critmod), new Field("no_magasin", No_Magasin), new Field("no_monnaies", No_Monnaies), new Field("pa_hc", PA_HC), new Field("pa", PA) })
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            string Articles = InstMajPAMP_M.Creer(Contexte, this);
            string Sets = "pa = " + Contexte.Parametre(this["pa"]);
            if ((decimal)this["pa_hc"] != 0) Sets += ", pa_hc = " + Contexte.Parametre(this["pa_hc"]);
            return Contexte.Execute(string.Format("UPDATE pamonnaies AS pm SET {0} FROM article AS a WHERE pm.no_article = a.no_article AND {1}", Sets, Articles));
        }
    }
}

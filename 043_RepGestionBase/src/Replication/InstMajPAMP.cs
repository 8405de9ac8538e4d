namespace RepGestionBase.Replication
{
    /// <summary>
    /// Prix d'achat moyen pondéré (pamp) des articles d'un modèle dans un magasin (d'une taille, si donnée) après
    /// l'entrée de Qte pièces au prix PA : (pamp × stock + PA × Qte) / (stock + Qte), le stock étant celui d'avant
    /// l'entrée ; PA quand il n'y avait pas de stock.
    /// </summary>
    public class InstMajPAMP : Instruction
    {
        public InstMajPAMP(string No_Critmod, string No_Magasin, decimal PA, int Qte)
            : this(No_Critmod, No_Magasin, null, PA, Qte)
        {
        }

        public InstMajPAMP(string No_Critmod, string No_Magasin, string No_LibTaille, decimal PA, int Qte)
            : base("article", new[] { new Field("no_critmod", No_Critmod), new Field("no_magasin", No_Magasin), new Field("no_libtaille", No_LibTaille), new Field("pa", PA), new Field("qte", Qte) })
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            string Pa = Contexte.Parametre(this["pa"]), Qte = Contexte.Parametre(this["qte"]);
            string Where = string.Format("no_critmod = {0} AND no_magasin = {1}", Contexte.Parametre(this["no_critmod"]), Contexte.Parametre(this["no_magasin"]));
            if (this["no_libtaille"] != null) Where += " AND no_libtaille = " + Contexte.Parametre(this["no_libtaille"]);
            return Contexte.Execute(string.Format(
                "UPDATE article SET pamp = CASE WHEN COALESCE(stock, 0) > 0 AND COALESCE(stock, 0) + {1} > 0 " +
                "THEN (COALESCE(pamp, pa, 0) * stock + {0} * {1}) / (stock + {1}) ELSE {0} END WHERE {2}", Pa, Qte, Where));
        }
    }
}

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Prix d'achat moyen pondéré dans une autre monnaie (pamonnaies) des articles d'un modèle dans un magasin (d'une
    /// taille, si donnée) après l'entrée de Qte pièces au prix PA dans cette monnaie : même calcul qu'InstMajPAMP,
    /// sur le stock de l'article ; la ligne de la monnaie est créée au besoin.
    /// </summary>
    public class InstMajPAMP_M : Instruction
    {
        public InstMajPAMP_M(string No_Critmod, string No_Magasin, string No_Monnaies, decimal PA, int Qte)
            : this(No_Critmod, No_Magasin, No_Monnaies, null, PA, Qte)
        {
        }

        public InstMajPAMP_M(string No_Critmod, string No_Magasin, string No_Monnaies, string No_LibTaille, decimal PA, int Qte)
            : base("pamonnaies", new[] { new Field("no_critmod", No_Critmod), new Field("no_magasin", No_Magasin), new Field("no_monnaies", No_Monnaies), new Field("no_libtaille", No_LibTaille), new Field("pa", PA), new Field("qte", Qte) })
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            string Articles = Creer(Contexte, this), Pa = Contexte.Parametre(this["pa"]), Qte = Contexte.Parametre(this["qte"]);
            return Contexte.Execute(string.Format(
                "UPDATE pamonnaies AS pm SET pamp = CASE WHEN COALESCE(a.stock, 0) > 0 AND COALESCE(a.stock, 0) + {1} > 0 " +
                "THEN (COALESCE(pm.pamp, pm.pa, 0) * a.stock + {0} * {1}) / (a.stock + {1}) ELSE {0} END FROM article AS a WHERE pm.no_article = a.no_article AND {2}", Pa, Qte, Articles));
        }

        /// <summary>
        /// Crée les lignes pamonnaies manquantes des articles visés par I (modèle, magasin, taille, monnaie) et rend la
        /// condition SQL qui les désigne (a : article, pm : pamonnaies), sur la commande en cours.
        /// </summary>
        internal static string Creer(ContexteApplication Contexte, Instruction I)
        {
            for (int Passe = 0; ; Passe++)
            {
                string Monnaie = Contexte.Parametre(I["no_monnaies"]);
                string Where = string.Format("a.no_critmod = CAST({0} AS bigint) AND a.no_magasin = CAST({1} AS bigint)", Contexte.Parametre(I["no_critmod"]), Contexte.Parametre(I["no_magasin"]));
                if (I["no_libtaille"] != null) Where += string.Format(" AND a.no_libtaille = CAST({0} AS bigint)", Contexte.Parametre(I["no_libtaille"]));
                if (Passe == 1) return Where + " AND pm.no_monnaies = CAST(" + Monnaie + " AS bigint)";
                Contexte.Execute(string.Format("INSERT INTO pamonnaies (no_article, no_monnaies) SELECT a.no_article, CAST({0} AS bigint) FROM article AS a WHERE {1} " +
                    "AND NOT EXISTS (SELECT 1 FROM pamonnaies AS pm WHERE pm.no_article = a.no_article AND pm.no_monnaies = CAST({0} AS bigint))", Monnaie, Where));
                Contexte.Commande();
            }
        }
    }
}

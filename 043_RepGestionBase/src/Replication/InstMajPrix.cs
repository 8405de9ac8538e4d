using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Mise à jour des prix des articles d'un modèle dans un magasin : prix d'achat hors frais (PA_HC, laissé tel
    /// quel à zéro), prix d'achat et prix de vente. Le tarif A à F écrit le prix de vente pva à pvf (pva sinon) ;
    /// PrixFictif n'écrit que les prix encore nuls.
    /// </summary>
    public class InstMajPrix : Instruction
    {
        public readonly Tarification Tarification;

        public InstMajPrix(string No_Critmod, string No_Magasin, decimal PA_HC, decimal PA, decimal PV, Tarification Tarification)
            : base("article", new[] { new Field("no_critmod", No_Critmod), new Field("no_magasin", No_Magasin), new Field("pa_hc", PA_HC), new Field("pa", PA), new Field("pv", PV) })
        {
            this.Tarification = Tarification;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            string Pv = Tarification <= Tarification.F ? "pv" + (char)('a' + (int)Tarification) : "pva";
            bool Fictif = Tarification == Tarification.PrixFictif;
            Contexte.Commande();
            string Sets = "";
            foreach (string[] C in new[] { new[] { "pa_hc", "pa_hc" }, new[] { "pa", "pa" }, new[] { Pv, "pv" } })
            {
                if (C[0] == "pa_hc" && (decimal)this["pa_hc"] == 0) continue;
                string Valeur = Contexte.Parametre(this[C[1]]);
                Sets += (Sets == "" ? "" : ", ") + string.Format(Fictif ? "{0} = CASE WHEN COALESCE({0}, 0) = 0 THEN {1} ELSE {0} END" : "{0} = {1}", C[0], Valeur);
            }
            return Contexte.Execute(string.Format("UPDATE article SET {0} WHERE no_critmod = {1} AND no_magasin = {2}", Sets,
                Contexte.Parametre(this["no_critmod"]), Contexte.Parametre(this["no_magasin"])));
        }
    }
}

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Numéro commun à plusieurs insertions (ex. entmulti d'un même bon sur plusieurs magasins) : 1 + le plus grand
    /// de la table, repris par les calculs liés (Liens).
    /// </summary>
    public class AutoMulti : AutoCalCul
    {
        public AutoMulti(string Champ)
            : base(Champ)
        {
        }

        protected override object Calculer(ContexteApplication Contexte, string Table, Fields Champs)
        {
            Contexte.Commande();
            return long.Parse(Contexte.ExecuteRetour(string.Format("SELECT COALESCE(MAX({0}), 0) + 1 AS code FROM {1}", Champ, Table), "code"));
        }
    }
}

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Mise à jour des quantités d'un détail de commande (detcde) : livrée (qt_liv) et annulée (qt_ann), ajoutées
    /// aux quantités du détail si Cumul, remplaçant celles-ci sinon ; Date_Liv, si donnée, devient la date de
    /// livraison de la ligne de commande. Sans détail de commande (No_DetCde vide), rien n'est écrit.
    /// </summary>
    public class InstMajCde : Instruction
    {
        public readonly bool Cumul;

        public InstMajCde(string No_DetCde, int Qt_Liv, int Qt_Ann, string Date_Liv, bool Cumul)
            : base("detcde", new[] { new Field("no_detcde", No_DetCde), new Field("qt_liv", Qt_Liv), new Field("qt_ann", Qt_Ann), new Field("date_liv", Date_Liv) })
        {
            this.Cumul = Cumul;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            // Un détail de mouvement sans ligne de commande (no_detcde vide) ne met aucune commande à jour.
            if (string.IsNullOrEmpty(System.Convert.ToString(this["no_detcde"])))
                return 0;
            Contexte.Commande();
            string No = Contexte.Parametre(this["no_detcde"]);
            int Lignes = Contexte.Execute(string.Format(Cumul
                ? "UPDATE detcde SET qt_liv = COALESCE(qt_liv, 0) + {1}, qt_ann = COALESCE(qt_ann, 0) + {2} WHERE no_detcde = {0}"
                : "UPDATE detcde SET qt_liv = {1}, qt_ann = {2} WHERE no_detcde = {0}", No, Contexte.Parametre(this["qt_liv"]), Contexte.Parametre(this["qt_ann"])));
            string Date = this["date_liv"] as string;
            if (!string.IsNullOrEmpty(Date))
            {
                Contexte.Commande();
                Contexte.Execute(string.Format("UPDATE ligcde SET date_liv = CAST({1} AS timestamp) WHERE no_ligcde = (SELECT no_ligcde FROM detcde WHERE no_detcde = {0})",
                    Contexte.Parametre(this["no_detcde"]), Contexte.Parametre(Date)));
            }
            return Lignes;
        }
    }
}

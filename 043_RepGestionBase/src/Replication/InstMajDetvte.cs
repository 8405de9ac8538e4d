namespace RepGestionBase.Replication
{
    /// <summary>
    /// Report d'une ligne de vente (detvte) sur son article : quantité vendue (qvt), vendue soldée ou en promotion
    /// (qvs, quand le prix total est sous le prix × quantité), dates de première et dernière vente ; la ligne est
    /// alors marquée reportée (maj = Insert). Negatif : la ligne est retirée (quantités de signe opposé).
    /// Ligne sans clé : celle de l'instruction mère (la ligne insérée).
    /// </summary>
    public class InstMajDetvte : InstructionUpdate
    {
        public bool Negatif;

        public InstMajDetvte(object No_DetVte)
            : base("detvte", new Field[0], No_DetVte)
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            object Cle = No_Interne.GetValue(Contexte);
            if ((Cle == null || (Cle as string) == "") && _Mere != null) Cle = _Mere.CleLigne(Contexte);
            Contexte.Commande();
            string Ligne = Contexte.Parametre(Cle), Signe = Negatif ? "-" : "";
            Contexte.Execute(string.Format(
                "UPDATE article AS a SET qvt = COALESCE(a.qvt, 0) + {1}d.qt_vte, " +
                "qvs = COALESCE(a.qvs, 0) + CASE WHEN abs(d.pv * d.qt_vte) > abs(d.pvt) THEN {1}d.qt_vte ELSE 0 END, " +
                "premiere_date_vte = LEAST(a.premiere_date_vte, d.date_vte), derniere_date_vte = GREATEST(a.derniere_date_vte, d.date_vte) " +
                "FROM detvte AS d WHERE d.no_detvte = {0} AND a.no_article = d.no_article", Ligne, Signe));
            Contexte.Commande();
            return Contexte.Execute(string.Format("UPDATE detvte SET maj = {1} WHERE no_detvte = {0}", Contexte.Parametre(Cle), Contexte.Parametre((int)RepCommon.OpMaj.Insert)));
        }
    }
}

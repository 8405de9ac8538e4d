using System;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Report d'une vente sur une carte client : les totaux (TotalArticle, TotalPassage, TotalVente) et les compteurs
    /// du palier en cours (N_Point, N_Passage, N_Article, Vente, MontantCadeaux) s'ajoutent à ceux de la carte ;
    /// Reset : les compteurs repartent de zéro avant l'ajout. La date de passage devient Date_Vte.
    /// PointFlottant : les points de la carte sont ceux des points flottants encore valides (datés depuis le premier
    /// du mois, NMoisPointFlottant mois avant Date_Vte).
    /// ModifDateValidite : la validité devient DateFix (IsDateFix), sinon NBJour jours après la dernière vente de la
    /// carte (hors No_LigVteExcud), Date_Vte à défaut.
    /// </summary>
    public class InstMajCarte : InstructionUpdate
    {
        public int TotalArticle;
        public int TotalPassage;
        public decimal TotalVente;
        public int N_Point;
        public int N_Passage;
        public int N_Article;
        public decimal Vente;
        public decimal MontantCadeaux;
        public DateTime Date_Vte = DateTime.Today;
        public bool Reset;
        public bool PointFlottant;
        public int NMoisPointFlottant;
        public bool ModifDateValidite;
        public bool IsDateFix;
        public DateTime DateFix;
        public int NBJour;
        public string No_LigVteExcud = "";

        public InstMajCarte(object No_Carte)
            : base("carte", new Field[0], No_Carte)
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            string Carte = Contexte.Parametre(No_Interne.GetValue(Contexte)), Date = Contexte.Parametre(Date_Vte.Date);
            string Sets = string.Format("total_article = COALESCE(total_article, 0) + {0}, total_passage = COALESCE(total_passage, 0) + {1}, total_vente = COALESCE(total_vente, 0) + {2}, date_passage = {3}",
                Contexte.Parametre(TotalArticle), Contexte.Parametre(TotalPassage), Contexte.Parametre(TotalVente), Date);
            foreach (object[] C in new object[][] { new object[] { "n_point", N_Point }, new object[] { "n_passage", N_Passage }, new object[] { "n_article", N_Article }, new object[] { "vente", Vente }, new object[] { "montant_cadeaux", MontantCadeaux } })
                if (!PointFlottant || (string)C[0] != "n_point")
                    Sets += string.Format(Reset ? ", {0} = {1}" : ", {0} = COALESCE({0}, 0) + {1}", C[0], Contexte.Parametre(C[1]));
            if (PointFlottant)
                Sets += string.Format(", n_point = (SELECT COALESCE(SUM(COALESCE(p.point, 0) - COALESCE(p.pointconso, 0)), 0) FROM cartepointflottant AS p WHERE p.no_carte = carte.no_carte " +
                    "AND COALESCE(p.quarantaine, 0) = 0 AND p.datecreation >= date_trunc('month', CAST({0} AS timestamp)) - {1} * interval '1 month')", Date, Contexte.Parametre(NMoisPointFlottant));
            if (ModifDateValidite)
                Sets += IsDateFix ? ", date_validite = " + Contexte.Parametre(DateFix)
                    : string.Format(", date_validite = COALESCE((SELECT MAX(e.date_vte) FROM ligvte AS l JOIN entvte AS e USING(no_entvte) WHERE l.no_carte = carte.no_carte AND CAST(l.no_ligvte AS text) <> {0}), {1}) + {2} * interval '1 day'",
                        Contexte.Parametre(No_LigVteExcud ?? ""), Date, Contexte.Parametre(NBJour));
            return Contexte.Execute(string.Format("UPDATE carte SET {0} WHERE no_carte = {1}", Sets, Carte));
        }
    }
}

using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Ajout aux colonnes d'une ligne (clé No_Interne) : chaque champ donne la quantité ajoutée (colonne = colonne + valeur,
    /// NULL comptant zéro). Ajouter plutôt qu'écrire garde les écritures faites ailleurs entre-temps.
    /// </summary>
    public class InstMaj : InstructionIU
    {
        public Field No_Interne;

        public InstMaj(string Table, object No_Interne, bool MAJUpdate, params Field[] Fields)
            : base(Table, Fields)
        {
            this.No_Interne = No_Interne as Field ?? new MagicField(NoInterneColonne, No_Interne is MagicNumber ? "" : No_Interne, No_Interne as MagicNumber);
            this.MAJUpdate = MAJUpdate;
        }

        protected override bool ZeroEstErreur
        {
            get { return true; }
        }

        public override object CleLigne(ContexteApplication Contexte)
        {
            return No_Interne.GetValue(Contexte);
        }

        protected override string Affectation(ContexteApplication Contexte, Field F)
        {
            return string.Format("{0} = COALESCE({0}, 0) + {1}", F.Name.Trim(), Contexte.Parametre(F.GetValue(Contexte)));
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            if (Fields.Count == 0) return 1;
            Contexte.Commande();
            List<string> Sets = Affectations(Contexte);
            return Contexte.Execute(string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", _Table, string.Join(", ", Sets), NoInterneColonne, Contexte.Parametre(No_Interne.GetValue(Contexte))));
        }
    }
}

using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE de la ligne de clé No_Interne (no_&lt;table&gt;) ; No_Interne peut être un MagicField (clé d'une ligne
    /// insérée plus tôt dans le lot). Ne toucher aucune ligne est un échec (sauf Erreur faux). La clé d'une ligne qui
    /// n'est pas déjà rendue par le lot est rendue dans NoReturns comme celle d'une insertion : l'objet écrit la garde (TLigVte.SetNoReturns).
    /// </summary>
    public class InstructionUpdate : InstructionIU
    {
        public Field No_Interne;

        public InstructionUpdate(string Table, IEnumerable<Field> Fields, object No_Interne)
            : base(Table, Fields)
        {
            this.No_Interne = No_Interne as Field ?? new MagicField(NoInterneColonne, No_Interne is MagicNumber ? "" : No_Interne, No_Interne as MagicNumber);
        }

        public InstructionUpdate(string Table, Field Field, object No_Interne)
            : this(Table, new[] { Field }, No_Interne)
        {
        }

        protected override bool ZeroEstErreur
        {
            get { return true; }
        }

        public override object CleLigne(ContexteApplication Contexte)
        {
            return No_Interne.GetValue(Contexte);
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            if (Fields.Count == 0) return 1;
            Contexte.Commande();
            List<string> Sets = Affectations(Contexte);
            object Valeur = No_Interne.GetValue(Contexte);
            string Cle = System.Convert.ToString(Valeur);
            int Lignes = Contexte.Execute(string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", _Table, string.Join(", ", Sets), NoInterneColonne, Contexte.Parametre(Valeur)));
            if (Lignes > 0 && Contexte.NoReturns.ReturnNo_Internes(NomTable).IndexOf(Cle) < 0)
                Contexte.NoReturns.Add(new NoReturn(NomTable, Cle, IdInsttruction));
            return Lignes;
        }
    }
}

using System.Collections.Generic;
using System.Text;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// INSERT d'une ligne ; la clé reçue (no_&lt;table&gt;) est rendue dans NoReturns et portée aux instructions liées.
    /// AutoCalCuls : colonnes calculées en base à l'insertion.
    /// </summary>
    public class InstructionInsert : InstructionIU
    {
        public List<AutoCalCul> AutoCalCuls = new List<AutoCalCul>();

        public InstructionInsert(string Table, params Field[] Fields)
            : base(Table, Fields)
        {
        }

        public InstructionInsert(string Table, IEnumerable<Field> Fields, params AutoCalCul[] AutoCalCuls)
            : base(Table, Fields)
        {
            if (AutoCalCuls != null) this.AutoCalCuls.AddRange(AutoCalCuls);
        }

        public override object CleLigne(ContexteApplication Contexte)
        {
            string Cle;
            return Contexte.Cles.TryGetValue(IdInsttruction, out Cle) ? Cle : null;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            // Une clé donnée en MagicField (ligne nouvelle que d'autres désignent par son MagicNumber) : l'insertion prend
            // ce MagicNumber, et la base donne la clé quand le champ n'a pas de valeur.
            MagicField CleMagic = Fields.Find(F => F is MagicField && string.Equals(F.Name.Trim(), NoInterneColonne, System.StringComparison.OrdinalIgnoreCase)) as MagicField;
            if (CleMagic != null && CleMagic.GetMagicNumber() != null) MagicNumber = CleMagic.GetMagicNumber();
            List<object> Calcules = new List<object>();
            foreach (AutoCalCul Auto in AutoCalCuls) Calcules.Add(Auto.Valeur(Contexte, _Table, Fields));
            Contexte.Commande();
            List<string> Colonnes = new List<string>(), Valeurs = new List<string>();
            foreach (Field F in Fields)
            {
                if (F == CleMagic && F.GetValue(Contexte) == null) continue;
                Colonnes.Add(F.Name.Trim());
                Valeurs.Add(F.InsertSQL(Contexte));
            }
            for (int i = 0; i < AutoCalCuls.Count; i++)
            {
                // Une colonne calculée déjà parmi les champs prend la valeur calculée.
                int Place = Colonnes.IndexOf(AutoCalCuls[i].Champ);
                if (Place < 0) { Colonnes.Add(AutoCalCuls[i].Champ); Valeurs.Add(Contexte.Parametre(Calcules[i])); }
                else Valeurs[Place] = Contexte.Parametre(Calcules[i]);
            }
            StringBuilder Sql = new StringBuilder("INSERT INTO ").Append(_Table);
            if (Colonnes.Count == 0) Sql.Append(" DEFAULT VALUES");
            else Sql.AppendFormat(" ({0}) VALUES ({1})", string.Join(", ", Colonnes), string.Join(", ", Valeurs));
            Sql.Append(" RETURNING *");
            string Cle = Contexte.ExecuteRetour(Sql.ToString(), NoInterneColonne);
            if (!string.IsNullOrEmpty(Cle)) Contexte.Cle(this, Cle);
            if (ForceUpdateMaster && _Mere != null) _Mere.Toucher(Contexte);
            return 1;
        }
    }
}

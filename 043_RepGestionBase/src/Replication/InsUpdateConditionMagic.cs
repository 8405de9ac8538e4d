using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE des lignes répondant à une condition, dont les valeurs peuvent être des MagicField ; sans ligne à mettre
    /// à jour, la ligne est insérée avec les champs et les égalités de la condition (colonne = valeur, jointes par AND).
    /// </summary>
    public class InsUpdateConditionMagic : InstructionUpdateWithCondition
    {
        public InsUpdateConditionMagic(string Table, IEnumerable<Field> Fields, string Where, params Field[] Conditions)
            : base(Table, Fields, Where, Conditions)
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            int Lignes = base.Ecrire(Contexte);
            if (Lignes > 0) return Lignes;
            Contexte.Commande();
            List<string> Colonnes = new List<string>(), Valeurs = new List<string>();
            foreach (Field F in Fields)
            {
                Colonnes.Add(F.Name.Trim());
                Valeurs.Add(F.InsertSQL(Contexte));
            }
            foreach (string Egalite in Regex.Split(Condition(Contexte, Where, Conditions), @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                Match M = Regex.Match(Egalite.Trim(), @"^(?:\w+\.)?(\w+)\s*=\s*(.+)$");
                if (!M.Success || Colonnes.Exists(C => string.Equals(C, M.Groups[1].Value, StringComparison.OrdinalIgnoreCase))) continue;
                Colonnes.Add(M.Groups[1].Value);
                Valeurs.Add(M.Groups[2].Value);
            }
            return Contexte.Execute(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", _Table, string.Join(", ", Colonnes), string.Join(", ", Valeurs)));
        }
    }
}

using System;
using System.Globalization;
using VReport.Constantes;

namespace VReport.Configuration
{
    /// <summary>
    /// Condition "Operand1 Operator Operand2" sur une ligne du rapport. Un opérande "{UID}" est la
    /// valeur de la colonne de cet UID sur la ligne, un autre est un nombre (culture invariante) ou
    /// un texte. Une condition inactive est toujours vraie.
    /// </summary>
    public class ReportCondition
    {
        public bool IsActive;
        public string Operand1 = "";
        public string Operand2 = "";
        public ConditionOperator Operator = ConditionOperator.coE;

        public bool Evaluate(Func<string, object> ValeurColonne)
        {
            if (!IsActive) return true;
            object a = Valeur(Operand1, ValeurColonne), b = Valeur(Operand2, ValeurColonne);
            int cmp;
            decimal da, db;
            if (EnDecimal(a, out da) && EnDecimal(b, out db)) cmp = da.CompareTo(db);
            else cmp = string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.CurrentCulture);
            switch (Operator)
            {
                case ConditionOperator.coE: return cmp == 0;
                case ConditionOperator.coNE: return cmp != 0;
                case ConditionOperator.coG: return cmp > 0;
                case ConditionOperator.coGE: return cmp >= 0;
                case ConditionOperator.coL: return cmp < 0;
                default: return cmp <= 0;
            }
        }

        private static object Valeur(string Operande, Func<string, object> ValeurColonne)
        {
            if (Operande != null && Operande.StartsWith("{") && Operande.EndsWith("}"))
                return ValeurColonne(Operande);
            return Operande;
        }

        /// <summary>Une valeur vide (null) vaut 0 dans une comparaison numérique.</summary>
        private static bool EnDecimal(object v, out decimal d)
        {
            d = 0;
            if (v == null || v is DBNull) return true;
            if (v is string) return decimal.TryParse((string)v, NumberStyles.Any, CultureInfo.InvariantCulture, out d);
            try { d = Convert.ToDecimal(v, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }
    }
}

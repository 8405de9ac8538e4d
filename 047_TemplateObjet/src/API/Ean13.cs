using System;
using System.Linq;

namespace TemplateObjet.API
{
    /// <summary>
    /// Codes EAN13 : clé de contrôle (modulo 10, poids 3 et 1 en partant de la droite), vérification,
    /// complément d'un code de 12 chiffres et mise en forme « 1 234567 890128 ».
    /// </summary>
    public static class Ean13
    {
        public static bool Numeric(string Code)
        {
            return FormatString.IsDigits(Code);
        }

        /// <summary>Clé des chiffres d'un code (les 12 premiers d'un EAN13 ; un code lu d'une autre longueur donne la clé qu'il attendrait).</summary>
        public static int CalCulKey(string Code)
        {
            int somme = 0, poids = 3;
            foreach (char c in (Code ?? "").Reverse().Where(c => c >= '0' && c <= '9'))
            {
                somme += (c - '0') * poids;
                poids = 4 - poids;
            }
            return (10 - somme % 10) % 10;
        }

        /// <summary>Vrai si Code a 13 chiffres et que le dernier est la clé des 12 autres.</summary>
        public static bool VerificationKey(string Code)
        {
            if (Code == null || Code.Length != 13 || !Numeric(Code)) return false;
            return CalCulKey(Code.Substring(0, 12)) == Code[12] - '0';
        }

        /// <summary>Code de 12 chiffres suivi de sa clé.</summary>
        public static string CalculEan(string Code)
        {
            return Code + CalCulKey(Code);
        }

        /// <summary>EAN13 groupé « 1 234567 890128 » ; un autre code est rendu tel quel.</summary>
        public static string FormatEan(string Code)
        {
            if (Code == null) return "";
            string c = Code.Trim();
            if (c.Length != 13 || !Numeric(c)) return c;
            return c.Substring(0, 1) + " " + c.Substring(1, 6) + " " + c.Substring(7, 6);
        }
    }
}

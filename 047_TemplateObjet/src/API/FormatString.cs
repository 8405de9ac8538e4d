using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TemplateObjet.API
{
    /// <summary>
    /// Mise en forme des textes pour l'affichage, les tickets et le SQL.
    /// </summary>
    public static class FormatString
    {
        private static CultureInfo Culture { get { return LoadResources.LoadPack.CurrentCulture; } }

        /// <summary>Libellé : première lettre en majuscule, le reste en minuscules (null donne "").</summary>
        public static string Style(this string Texte)
        {
            if (string.IsNullOrEmpty(Texte)) return "";
            Texte = Texte.Trim().ToLower(Culture);
            return UcFirst(Texte);
        }

        /// <summary>Prénom : chaque partie (séparée par espace, tiret ou apostrophe) avec une majuscule.</summary>
        public static string StylePrenom(string Texte)
        {
            if (string.IsNullOrEmpty(Texte)) return "";
            char[] c = Texte.Trim().ToLower(Culture).ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (i == 0 || c[i - 1] == ' ' || c[i - 1] == '-' || c[i - 1] == '\'') c[i] = char.ToUpper(c[i], Culture);
            return new string(c);
        }

        /// <summary>Première lettre de chaque mot en majuscule, le reste inchangé.</summary>
        public static string UcWords(string Texte)
        {
            if (string.IsNullOrEmpty(Texte)) return "";
            return string.Join(" ", Texte.Split(' ').Select(UcFirst));
        }

        /// <summary>Première lettre en majuscule, le reste inchangé.</summary>
        public static string UcFirst(string Texte)
        {
            if (string.IsNullOrEmpty(Texte)) return Texte ?? "";
            return char.ToUpper(Texte[0], Culture) + Texte.Substring(1);
        }

        /// <summary>Les textes non vides, séparés d'un espace.</summary>
        public static string SansChaineVide(params string[] Textes)
        {
            return string.Join(" ", Textes.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));
        }

        public static string SansChaineVide(System.Collections.Generic.IEnumerable<string> Textes)
        {
            return SansChaineVide(Textes.ToArray());
        }

        /// <summary>
        /// Ajoute Texte (sans ses blancs) à Sb, précédé d'un espace si Sb n'est pas vide ni en fin de
        /// ligne. Un texte vide laisse Sb tel quel (null reste null).
        /// </summary>
        public static StringBuilder SansChaineVide(StringBuilder Sb, string Texte)
        {
            if (string.IsNullOrWhiteSpace(Texte)) return Sb;
            if (Sb == null) Sb = new StringBuilder();
            else if (Sb.Length > 0 && Sb[Sb.Length - 1] != '\n') Sb.Append(' ');
            return Sb.Append(Texte.Trim());
        }

        /// <summary>Texte sur Largeur caractères, calé à gauche (coupé s'il est trop long).</summary>
        public static string PadRight(string Texte, int Largeur)
        {
            return Max(Texte, Largeur).PadRight(Math.Max(0, Largeur));
        }

        /// <summary>Texte sur Largeur caractères, calé à droite (coupé s'il est trop long).</summary>
        public static string PadLeft(string Texte, int Largeur)
        {
            return Max(Texte, Largeur).PadLeft(Math.Max(0, Largeur));
        }

        /// <summary>Texte centré sur Largeur caractères (coupé s'il est trop long).</summary>
        public static string Centre(string Texte, int Largeur)
        {
            Texte = Max(Texte, Largeur);
            return Texte.PadLeft(Texte.Length + (Math.Max(0, Largeur) - Texte.Length) / 2).PadRight(Math.Max(0, Largeur));
        }

        /// <summary>Au plus Longueur caractères.</summary>
        public static string Max(string Texte, int Longueur)
        {
            Texte = Texte ?? "";
            return Longueur < 0 ? "" : Texte.Length > Longueur ? Texte.Substring(0, Longueur) : Texte;
        }

        /// <summary>Au plus Longueur caractères, le dernier remplacé par « … » si le texte est coupé.</summary>
        public static string TruncateWithGlyph(string Texte, int Longueur)
        {
            Texte = Texte ?? "";
            return Texte.Length <= Longueur ? Texte : Texte.Substring(0, Math.Max(0, Longueur - 1)) + "…";
        }

        /// <summary>Vrai si le texte est un nombre écrit dans la culture courante (signe, décimales) : un montant saisi.</summary>
        public static bool IsNumeric(this string Texte)
        {
            double d;
            return double.TryParse(Texte, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out d);
        }

        /// <summary>Vrai si le texte n'est fait que de chiffres (et n'est pas vide) : un code.</summary>
        public static bool IsDigits(string Texte)
        {
            return !string.IsNullOrEmpty(Texte) && Texte.All(c => c >= '0' && c <= '9');
        }

        public static bool IsInt64(string Texte)
        {
            long l;
            return long.TryParse(Texte, NumberStyles.Integer, CultureInfo.InvariantCulture, out l);
        }

        public static bool IsInt(string Texte)
        {
            int i;
            return int.TryParse(Texte, NumberStyles.Integer, CultureInfo.InvariantCulture, out i);
        }

        /// <summary>Code barre pour l'affichage : un EAN13 est groupé (Ean13.FormatEan), un autre code est rendu tel quel.</summary>
        public static string FormatageCodeBarre(this string Code)
        {
            if (Code == null) return "";
            Code = Code.Trim();
            return Code.Length == 13 && IsDigits(Code) ? Ean13.FormatEan(Code) : Code;
        }

        /// <summary>Texte pour une chaîne SQL entre apostrophes.</summary>
        public static string SqlEscape(string Texte)
        {
            return (Texte ?? "").Replace("'", "''");
        }

        /// <summary>Identifiant simple : l'uid sous la forme que la table definitions range, « {guid} » en minuscules, sans blancs autour.</summary>
        public static string SimpleUID(string Texte)
        {
            return (Texte ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>Les lignes du texte.</summary>
        public static string[] TransformIntoLines(string Texte)
        {
            return (Texte ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }
}

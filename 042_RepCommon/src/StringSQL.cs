using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace RepCommon
{
    /// <summary>
    /// Mise en forme des valeurs dans le texte SQL (dates, décimaux, listes IN) et lecture inverse.
    /// </summary>
    public static class StringSQL
    {
        private static readonly string[] _FormatsDate = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss" };

        public static string FormatSQLDate(this DateTime Date)
        {
            return Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDateTime(DateTime Date)
        {
            return Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Date lue d'un texte SQL ou ISO 8601 (heure locale).
        /// </summary>
        public static DateTime FromSQLDateTime(string Date)
        {
            DateTime Retour;
            if (DateTime.TryParseExact(Date.Trim(), _FormatsDate, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal, out Retour) && Date.Trim().EndsWith("Z"))
                return Retour.ToLocalTime();
            if (DateTime.TryParseExact(Date.Trim(), _FormatsDate, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out Retour))
                return Retour;
            return DateTime.Parse(Date, CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDecimal(decimal Valeur)
        {
            return Valeur.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Décimal écrit avec un point ; vide ou null donne 0.
        /// </summary>
        public static decimal SQLToDecimal(string Valeur)
        {
            if (string.IsNullOrEmpty(Valeur) || Valeur.Trim() == "") return 0;
            return decimal.Parse(Valeur.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Texte mis dans un motif LIKE entre apostrophes : apostrophes doublées, barres obliques inverses échappées.
        /// </summary>
        public static string AddSlash(string Texte)
        {
            return (Texte ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Contenu d'une liste IN(...) : les nombres tels quels, les textes entre apostrophes ; une liste vide donne NULL
        /// (IN(NULL) ne retient rien). Un texte seul est pris comme une liste séparée par des virgules.
        /// </summary>
        public static string GenerationIN(IEnumerable Valeurs)
        {
            return _Liste(Valeurs, false);
        }

        /// <summary>
        /// Comme GenerationIN, toutes les valeurs entre apostrophes.
        /// </summary>
        public static string GenerationINCote(IEnumerable Valeurs)
        {
            return _Liste(Valeurs, true);
        }

        /// <summary>
        /// Liste IN : toutes les valeurs entre apostrophes si Cote, entourée de parenthèses si Parentheses.
        /// </summary>
        public static string GenerationIN(IEnumerable Valeurs, bool Cote, bool Parentheses)
        {
            string Liste = _Liste(Valeurs, Cote);
            return Parentheses ? "(" + Liste + ")" : Liste;
        }

        private static string _Liste(IEnumerable Valeurs, bool Cote)
        {
            if (Valeurs is string) Valeurs = ((string)Valeurs).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> Liste = new List<string>();
            if (Valeurs != null)
                foreach (object Valeur in Valeurs)
                {
                    if (Valeur == null || Valeur == DBNull.Value) continue;
                    string Texte = Convert.ToString(Valeur, CultureInfo.InvariantCulture).Trim();
                    decimal Nombre;
                    bool Numerique = !(Valeur is string) || decimal.TryParse(Texte, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out Nombre);
                    Liste.Add(Cote || !Numerique ? "'" + Texte.Replace("'", "''") + "'" : Texte);
                }
            return Liste.Count == 0 ? "NULL" : string.Join(",", Liste);
        }

        /// <summary>
        /// Image rangée en base sous forme de texte base64 ; vide ou null donne null.
        /// </summary>
        public static Image ImgFromSQL(string Donnee)
        {
            if (string.IsNullOrEmpty(Donnee)) return null;
            return Image.FromStream(new MemoryStream(Convert.FromBase64String(Donnee)));
        }
    }
}

using System;
using System.Globalization;

namespace ImpressionDirect.Afficheur
{
    /// <summary>
    /// Messages défilants de l'afficheur : pas du défilement (ms) et balises remplacées à
    /// l'affichage ([DATE], [HEURE]).
    /// </summary>
    public static class AfficheurUneLigne
    {
        public static int Delay = 250;

        public static string Balise(string Ligne)
        {
            DateTime maintenant = DateTime.Now;
            return (Ligne ?? "").Replace("[DATE]", maintenant.ToString("d", CultureInfo.CurrentCulture))
                                .Replace("[HEURE]", maintenant.ToString("t", CultureInfo.CurrentCulture));
        }
    }
}

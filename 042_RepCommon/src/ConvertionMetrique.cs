using System;
using System.Globalization;

namespace RepCommon
{
    /// <summary>
    /// Conversions des quantités vendues selon le système métrique du modèle.
    /// </summary>
    public static class ConvertionMetrique
    {
        /// <summary>
        /// Quantité saisie (« 1,5 » ou « 1.5 ») ramenée en quantité entière : en sous-unités
        /// (valeur x Taille) au système métrique, arrondie à l'unité à la pièce. Un texte qui n'est pas
        /// un nombre donne 0.
        /// </summary>
        public static int NormalisationValeur(string Valeur, SystemeMetrique Systeme, int Taille)
        {
            decimal v;
            if (!decimal.TryParse((Valeur ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out v))
                return 0;
            if (Systeme == SystemeMetrique.SM)
                v *= Taille < 1 ? 1 : Taille;
            return (int)Math.Round(v, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Quantité vendue telle qu'affichée : au système métrique, les sous-unités ramenées à l'unité (Qte / Taille,
        /// « 1,5 » pour 15 et une taille de 10), sinon le nombre de pièces.
        /// </summary>
        public static string AfficheQte(SystemeMetrique Systeme, decimal Qte, int Taille)
        {
            return AfficheQte(Systeme, (int)Qte, Taille);
        }

        public static string AfficheQte(SystemeMetrique Systeme, int Qte, int Taille)
        {
            if (Systeme != SystemeMetrique.SM || Taille <= 1) return Qte.ToString(CultureInfo.CurrentCulture);
            return ((decimal)Qte / Taille).ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Quantité et prix unitaire, « 2 x 5,00 € » : au système métrique, la quantité ramenée à l'unité et le prix
        /// de l'unité (PV est le prix d'une sous-unité), « 1,5 x 12,00 € » pour 1500 g à 0,012 € avec une taille de 1000.
        /// </summary>
        public static string AfficheQtePV(NumberFormatInfo Format, SystemeMetrique Systeme, int Qte, int Taille, decimal PV)
        {
            if (Systeme == SystemeMetrique.SM && Taille > 1) PV *= Taille;
            return AfficheQte(Systeme, Qte, Taille) + string.Format(Format, " x {0:c}", PV);
        }
    }
}

// Écrit par l'aide "ventes2" (issue 16) pour 050 (RBAvengle, OVentes).
using System.Windows.Forms;
using RepCommon;

namespace Listes
{
    /// <summary>
    /// Écriture imposée d'une colonne : texte tel quel, texte sans espaces autour, montant.
    /// </summary>
    public enum FormatHeaderType
    {
        String = 0,
        String_Trim,
        MONETAIRE,
    }

    public static class AutoFormat
    {
        /// <summary>
        /// Impose à la colonne l'écriture Format (un montant est aligné à droite) ; Nom, le nom de
        /// ce format, est gardé dans Tag de la colonne.
        /// </summary>
        public static void ForceFormat(BColumnHeader Colonne, FormatHeaderType Format, string Nom)
        {
            Colonne.Tag = Nom;
            Colonne.procStyle = null;
            switch (Format)
            {
                case FormatHeaderType.MONETAIRE:
                    Colonne.FormatChamp = ColumnCasing.MONETAIRE;
                    Colonne.TextAlign = HorizontalAlignment.Right;
                    break;
                case FormatHeaderType.String_Trim:
                    Colonne.FormatChamp = ColumnCasing.All;
                    Colonne.procStyle = (UserParam, Colonne2, Valeurs) => Valeurs.Length > 0 && Valeurs[0] != null ? System.Convert.ToString(Valeurs[0]).Trim() : "";
                    break;
                default:
                    Colonne.FormatChamp = ColumnCasing.All;
                    break;
            }
        }
    }
}

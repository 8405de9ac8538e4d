using System;
using System.Windows.Forms;
using RepCommon;

namespace Listes
{
    /// <summary>Format imposé à l'affichage d'une colonne.</summary>
    public enum FormatHeaderType
    {
        /// <summary>Texte sans les blancs de tête et de fin (Format : texte montré pour une valeur vide).</summary>
        String_Trim,
        /// <summary>Montant, aligné à droite.</summary>
        MONETAIRE,
    }

    /// <summary>Impose à une colonne l'affichage de ses valeurs (son procStyle ou son écriture).</summary>
    public static class AutoFormat
    {
        public static void ForceFormat(BColumnHeader Colonne, FormatHeaderType Type, string Format)
        {
            switch (Type)
            {
                case FormatHeaderType.String_Trim:
                    Colonne.procStyle = (UserParams, Transform, Valeurs) =>
                    {
                        string Texte = Valeurs == null || Valeurs.Length == 0 ? "" : Convert.ToString(Valeurs[0]).Trim();
                        return Texte == "" ? Format : Texte;
                    };
                    break;
                case FormatHeaderType.MONETAIRE:
                    Colonne.procStyle = null;
                    Colonne.FormatChamp = ColumnCasing.MONETAIRE;
                    Colonne.TextAlign = HorizontalAlignment.Right;
                    break;
            }
        }
    }
}

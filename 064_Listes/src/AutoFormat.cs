using System;

namespace Listes
{
    /// <summary>Format imposé à l'affichage d'une colonne.</summary>
    public enum FormatHeaderType
    {
        /// <summary>Texte sans les blancs de tête et de fin (Format : texte montré pour une valeur vide).</summary>
        String_Trim,
    }

    /// <summary>Impose à une colonne l'affichage de ses valeurs (son procStyle).</summary>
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
            }
        }
    }
}

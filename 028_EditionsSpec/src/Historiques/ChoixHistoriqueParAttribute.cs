using System;
using System.Reflection;

namespace EditionsSpec.Historiques
{
    /// <summary>
    /// Donne, sur un choix de regroupement de l'historique, la colonne SQL de regroupement et les
    /// deux identifiants (niveau et libellé) des éléments d'analyse qui lui répondent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ChoixHistoriqueParAttribute : Attribute
    {
        public readonly string Champ;
        public readonly string UIDNiveau;
        public readonly string UIDLibelle;

        public ChoixHistoriqueParAttribute(string Champ, string UIDNiveau, string UIDLibelle)
        {
            this.Champ = Champ;
            this.UIDNiveau = UIDNiveau;
            this.UIDLibelle = UIDLibelle;
        }

        /// <summary>
        /// Attribut porté par la valeur de HistoriqueParChoix donnée, null si elle n'en porte pas.
        /// </summary>
        public static ChoixHistoriqueParAttribute ReturnAttribute(HistoriqueParChoix Valeur)
        {
            FieldInfo fi = typeof(HistoriqueParChoix).GetField(Valeur.ToString());
            return fi == null ? null : (ChoixHistoriqueParAttribute)GetCustomAttribute(fi, typeof(ChoixHistoriqueParAttribute));
        }
    }
}

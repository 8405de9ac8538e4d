using System;
using System.Reflection;

namespace EditionsSpec.Etiquettes
{
    /// <summary>
    /// Donne, sur une valeur d'énumération de tri des étiquettes, les expressions SQL du ORDER BY.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class SortEtiquettesAttribute : Attribute
    {
        public readonly string[] SQLFieldToSort;

        public SortEtiquettesAttribute(params string[] SQLFieldToSort)
        {
            this.SQLFieldToSort = SQLFieldToSort;
        }

        /// <summary>
        /// Attribut porté par la valeur d'énumération donnée, null si elle n'en porte pas.
        /// </summary>
        public static SortEtiquettesAttribute ReturnAttribute(Enum Valeur)
        {
            FieldInfo fi = Valeur.GetType().GetField(Valeur.ToString());
            return fi == null ? null : (SortEtiquettesAttribute)GetCustomAttribute(fi, typeof(SortEtiquettesAttribute));
        }
    }
}

namespace EditionsSpec.Etiquettes
{
    /// <summary>Tri sur une seule expression : la première de l'attribut SortEtiquettes.</summary>
    public class SortEtiquettesSimpleAttribute
    {
        public readonly string SQLFieldToSort;

        private SortEtiquettesSimpleAttribute(string SQLFieldToSort)
        {
            this.SQLFieldToSort = SQLFieldToSort;
        }

        public static SortEtiquettesSimpleAttribute ReturnAttribute(System.Enum Valeur)
        {
            SortEtiquettesAttribute a = SortEtiquettesAttribute.ReturnAttribute(Valeur);
            return a == null ? null : new SortEtiquettesSimpleAttribute(a.SQLFieldToSort[0]);
        }
    }
}

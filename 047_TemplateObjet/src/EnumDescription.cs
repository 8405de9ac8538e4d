using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace TemplateObjet
{
    /// <summary>
    /// Libellé d'une valeur d'énumération : son attribut [Description], traduit ; à défaut son nom.
    /// Une valeur [Flags] composée donne les libellés de ses drapeaux séparés par « , ».
    /// </summary>
    public static class EnumDescription
    {
        public static string ReturnDescription(object Valeur)
        {
            return ReturnDescription(LoadResources.LoadPack.CurrentCulture, Valeur);
        }

        public static string ReturnDescription(CultureInfo Culture, object Valeur)
        {
            if (Valeur == null) return "";
            string d = ReturnDescriptionIfExists(Culture, Valeur);
            if (d != "") return d;
            Enum e = Valeur as Enum;
            if (e != null && e.GetType().IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(e.GetType(), e))
                return string.Join(", ", e.ToString().Split(',').Select(n => ReturnDescription(Culture, Enum.Parse(e.GetType(), n.Trim()))));
            return Valeur.ToString();
        }

        /// <summary>Le libellé [Description] traduit, ou "" si la valeur n'en a pas.</summary>
        public static string ReturnDescriptionIfExists(CultureInfo Culture, object Valeur)
        {
            if (!(Valeur is Enum)) return "";
            FieldInfo f = Valeur.GetType().GetField(Valeur.ToString(), BindingFlags.Public | BindingFlags.Static);
            DescriptionAttribute a = f == null ? null : (DescriptionAttribute)f.GetCustomAttribute(typeof(DescriptionAttribute), false);
            return a == null ? "" : LoadResources.LoadPack.Translate(Culture, a.Description);
        }
    }
}

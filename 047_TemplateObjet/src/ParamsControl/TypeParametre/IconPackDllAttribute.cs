using System;
using System.Reflection;

namespace TemplateObjet.ParamsControl.TypeParametre
{
    /// <summary>
    /// Nom de la bibliothèque (sans extension) qui porte les images d'un pack d'icônes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class IconPackDllAttribute : Attribute
    {
        public readonly string DllName;

        public IconPackDllAttribute(string DllName)
        {
            this.DllName = DllName;
        }

        /// <summary>Le nom de bibliothèque d'un pack (celui du membre s'il n'a pas l'attribut).</summary>
        public static string GetDllName(IconPacks Pack)
        {
            FieldInfo f = typeof(IconPacks).GetField(Pack.ToString());
            IconPackDllAttribute a = f == null ? null : (IconPackDllAttribute)GetCustomAttribute(f, typeof(IconPackDllAttribute));
            return a != null ? a.DllName : Pack.ToString();
        }
    }
}

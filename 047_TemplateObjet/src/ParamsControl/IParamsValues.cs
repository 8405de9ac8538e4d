using System;
using System.Globalization;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Valeurs des paramètres d'un utilisateur, par clé. Une clé sans valeur donne la valeur par
    /// défaut de sa déclaration (ParamsSet), ou la valeur par défaut du type.
    /// </summary>
    public interface IParamsValues
    {
        object GetValue(string Key);
        string GetString(string Key);
        bool GetBool(string Key);
        int GetInt(string Key);
        int GetInt32(string Key);
        DateTime GetDateTime(string Key);
        T Get<T>(string Key, T Default);

        string Username { get; }
        string No_Profil { get; }
        string No_Magasin { get; }
        CultureInfo ProfilCulture { get; }
        /// <summary>Mode brouillon : les éditions sont marquées comme telles.</summary>
        bool Drafting { get; }
        /// <summary>Filtre utilisateur (XML) appliqué aux extractions.</summary>
        string XmlFilter { get; }
        /// <summary>Les ventes antérieures à cette date ne sont plus modifiables.</summary>
        DateTime LimitDateVte { get; }
        /// <summary>La licence de la session (posée à la connexion).</summary>
        global::IOLicence.IOLicence Licence { get; }

        ParamsComportement Comportement { get; }
        ParamsComportement LocalComportement { get; }
        ParamsTheme Theme { get; }
    }
}

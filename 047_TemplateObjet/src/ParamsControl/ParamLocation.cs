namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Où la valeur d'un paramètre est gardée. Plusieurs noms désignent le même lieu.
    /// </summary>
    public enum ParamLocation
    {
        /// <summary>Valeur gardée au plus près : poste s'il en a une, sinon utilisateur, sinon base.</summary>
        Any,
        /// <summary>Le poste (la machine).</summary>
        Poste,
        Client = Poste,
        Local = Poste,
        /// <summary>Le profil de l'utilisateur, dans la base.</summary>
        User,
        Userbase = User,
        /// <summary>Commun à toute la base.</summary>
        InBase,
        /// <summary>Le fichier de configuration.</summary>
        Filebase,
        /// <summary>Valeur par défaut seulement (non modifiable par l'utilisateur).</summary>
        Default,
        /// <summary>Valeur de travail, non gardée.</summary>
        Variable
    }
}

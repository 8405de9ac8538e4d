namespace logger
{
    /// <summary>
    /// Numéros des erreurs codées (UEG_Exception) levées à la création ou à la modification d'un objet métier
    /// (0x031..... : objets métier norteRo).
    /// </summary>
    public enum CodeExceptionCreate
    {
        /// <summary>Appel impossible dans l'état de l'objet : erreur de développement.</summary>
        Develop = 0x03100001,
        /// <summary>Numéro attendu long ou null, ou ligne absente ou incompatible.</summary>
        NumberNotLongOrNull = 0x03100002
    }

    /// <summary>Erreurs codées sans message numéroté : seul le texte passé en argument est montré.</summary>
    public enum enumException
    {
        pasDeMessage = 0
    }
}

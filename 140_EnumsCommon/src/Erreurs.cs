namespace EnumsCommon
{
    /// <summary>
    /// Codes d'erreur métier portés par les UEG_Exception.
    /// </summary>
    public static class Erreurs
    {
        public enum ErreurCompta
        {
            /// <summary>Compte comptable manquant pour une écriture.</summary>
            ERR_COMPTABLE = 150995031
        }
    }
}

namespace ImpressionDirect
{
    /// <summary>
    /// Numéros des messages d'erreur des éditions (UEG_Exception).
    /// </summary>
    public enum IDMessage
    {
        /// <summary>Port d'impression mal paramétré ou indisponible.</summary>
        MSG_IMPOSSIBLE_IMPRIMER = 150994989,
    }
}

namespace evleNex
{
    /// <summary>
    /// Codes d'erreur des tâches PL-P8-02122-0232 (UEG_Exception).
    /// </summary>
    public enum ErrorCode
    {
        UnknownError = 0x0B000001,
        FormatFileError = 0x0B000002
    }
}

namespace melnoZo.GestionCompter
{
    /// <summary>
    /// Codes des erreurs des compteurs de passages (UEG_Exception).
    /// </summary>
    public enum LogException
    {
        /// <summary>Le compteur CCX n'est pas réglé sur un port série.</summary>
        ERR_CCX_SERIE_OU_USB = 0x0A000001,
        /// <summary>Aucun compteur de ce nom n'est enregistré.</summary>
        ERR_TYPE_COMPTER_NON_EXISTANT = 0x0A000002
    }
}

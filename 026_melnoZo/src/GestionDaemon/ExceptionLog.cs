using melnoZo.GestionCompter;

namespace melnoZo.GestionDaemon
{
    /// <summary>
    /// Codes d'erreur de la tâche des compteurs, mêmes valeurs que LogException.
    /// </summary>
    public enum ExceptionLog
    {
        ERR_TYPE_COMPTER_NON_EXISTANT = LogException.ERR_TYPE_COMPTER_NON_EXISTANT
    }
}

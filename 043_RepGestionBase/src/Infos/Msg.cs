namespace RepGestionBase.Infos
{
    /// <summary>Numéros des messages d'erreur de la saisie du caissier (UEG_Exception).</summary>
    public enum Msg : long
    {
        COD_CAISSIER_ERROR = 33554613,
        COD_CAISSIER_INACTIF = 33554614,
    }
}

namespace Port
{
    /// <summary>
    /// Module d'impression chargé par son nom (ParamPort.OptionPort) : il reçoit le port puis les
    /// données de l'édition, dans l'ordre propre à chaque module.
    /// </summary>
    public interface IEditPort : IPortEdition
    {
        void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees);
    }
}

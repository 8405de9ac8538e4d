namespace Port
{
    /// <summary>
    /// Genre de liaison choisi pour un poste.
    /// </summary>
    public enum TypeDePort
    {
        Aucun = 0,
        Serie = 1,
        USB = 2,
        Printer = 3,
        Fichier = 4,
    }

    /// <summary>
    /// Index dans ParamPort.OptionPort.Assembly : les valeurs se suivent de 0 à n-1.
    /// </summary>
    public enum TypePortParam
    {
        Aucun = 0,
        Serie = 1,
        Usb = 2,
        Printer = 3,
        Fichier = 4,
    }
}

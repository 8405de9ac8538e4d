namespace RepCommon
{
    /// <summary>
    /// Mode de saisie d'une réception de commande (bits 0 à 2 de entmvt.flag).
    /// </summary>
    public enum TSaisieRecCde
    {
        Standard = 0,
        CodeBarres = 1,
        Quantites = 2
    }
}

namespace RepCommon
{
    /// <summary>
    /// Type d'un modèle : bits 0 à 3 de modele.flag.
    /// </summary>
    public enum TypeModeles
    {
        None = 0,
        Flat = 1
    }
}

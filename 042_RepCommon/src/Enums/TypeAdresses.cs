namespace RepCommon
{
    /// <summary>
    /// Type d'une adresse (colonne adresses.typeadresse).
    /// </summary>
    public enum TypeAdresses
    {
        Principale = 0,
        Livraison = 1,
        Facturation = 2
    }
}

namespace RepMetier
{
    /// <summary>
    /// Marque des classes de données d'un objet métier (informations lues pour lui, sans table propre).
    /// </summary>
    public interface IMetierData
    {
    }
}

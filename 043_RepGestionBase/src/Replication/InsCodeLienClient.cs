namespace RepGestionBase.Replication
{
    /// <summary>
    /// Lien entre une carte client et son code (table codecarte) ; le code inséré dans le même lot donne sa clé par
    /// les liens de son instruction.
    /// </summary>
    public class InsCodeLienClient : InstInsLien
    {
        public InsCodeLienClient(params Field[] Fields)
            : base("codecarte", Fields)
        {
        }
    }
}

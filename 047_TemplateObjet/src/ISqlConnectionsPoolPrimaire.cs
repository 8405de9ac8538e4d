using System.Data;

namespace TemplateObjet
{
    /// <summary>
    /// Réserve de connexions à la base : GetConnection prête une connexion réservée au
    /// traitement, Delock la rend à la réserve.
    /// </summary>
    public interface ISqlConnectionsPoolPrimaire
    {
        IDbConnection GetConnection(ProgressTraitment Traitment);
        void Delock(IDbConnection Connection);
    }
}

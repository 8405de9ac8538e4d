using System.Data;

namespace TemplateObjet
{
    /// <summary>
    /// Réserve de connexions à la base : GetConnection prête une connexion réservée au
    /// traitement (attente d'au plus TimeOut ms, -1 : sans limite), Delock la rend à la réserve.
    /// RepGestionSQL.ISqlConnectionsPool en est la forme complète.
    /// </summary>
    public interface ISqlConnectionsPoolPrimaire
    {
        IDbConnection GetConnection(ProgressTraitment Traitment, int TimeOut = -1);
        void Delock(IDbConnection Connection);
    }
}

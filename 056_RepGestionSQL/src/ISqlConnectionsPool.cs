using System.Data;
using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Source de connexions à la base : une connexion est prise par GetConnection puis rendue par Delock.
    /// </summary>
    public interface ISqlConnectionsPool
    {
        /// <summary>
        /// Schéma de la base (tables, vues et leurs champs), lu une fois.
        /// </summary>
        InfoTables BaseSchema { get; }

        /// <summary>
        /// Prend une connexion ouverte ; attend au plus TimeOut millisecondes une place libre (-1 : sans limite).
        /// </summary>
        IDbConnection GetConnection(ProgressTraitment Traitment, int TimeOut = -1);

        /// <summary>
        /// Rend une connexion prise par GetConnection.
        /// </summary>
        void Delock(IDbConnection Connection);
    }
}

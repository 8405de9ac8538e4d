using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Source de connexions à la base : une connexion est prise par GetConnection puis rendue par Delock.
    /// </summary>
    public interface ISqlConnectionsPool : ISqlConnectionsPoolPrimaire
    {
        /// <summary>
        /// Schéma de la base (tables, vues et leurs champs), lu une fois.
        /// </summary>
        InfoTables BaseSchema { get; }
    }
}

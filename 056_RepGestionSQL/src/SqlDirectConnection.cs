using System.Data;
using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Pool d'une seule connexion déjà ouverte (celle du traitement en cours) : GetConnection la rend
    /// toujours, Delock ne la ferme pas ; le schéma est celui du pool d'origine.
    /// </summary>
    public class SqlDirectConnection : ISqlConnectionsPool
    {
        private readonly ISqlConnectionsPool _Pool;
        private readonly IDbConnection _Connection;

        public SqlDirectConnection(ISqlConnectionsPool Pool, IDbConnection Connection)
        {
            _Pool = Pool;
            _Connection = Connection;
        }

        public IDbConnection Connection { get { return _Connection; } }

        public InfoTables BaseSchema
        {
            get { return _Pool != null ? _Pool.BaseSchema : InfoTables.GetShema(_Connection); }
        }

        public IDbConnection GetConnection(ProgressTraitment Traitment, int TimeOut = -1)
        {
            if (Traitment != null) Traitment.CancelCheck();
            return _Connection;
        }

        public void Delock(IDbConnection Connection)
        {
        }
    }
}

using System;
using System.Data;
using RepCommon.Constantes;
using TemplateObjet;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Un travail du réplicateur : un lot d'instructions, les magasins concernés et sa priorité.
    /// TraitementOperation l'applique en base en une transaction : tout ou rien.
    /// </summary>
    public partial class Operation
    {
        public Instructions Instructions = new Instructions();
        public string[] No_Magasins = new string[0];
        public RepPriorities Priority = RepPriorities.Normal;
        public int NombreJours;

        /// <summary>
        /// Traitement, environnement et connexion de l'application en cours (TraitementOperation), pour les
        /// extensions (IInstructionPlugin) appelées pendant celle-ci par leurs instructions (InstructionPlugin).
        /// </summary>
        public ProgressTraitment OperationProgressTraitment { get; private set; }
        public RepEnvironment Environment { get; private set; }
        public IDbConnection SqlConnection { get; private set; }

        /// <summary>
        /// Applique le lot sur SqlConnection (à défaut, une connexion du pool du réplicateur de Environment) et
        /// rend les clés reçues par les insertions. Hors transaction, le lot a la sienne, annulée en cas d'échec ;
        /// dans une transaction déjà ouverte, l'échec est laissé à celle-ci. Une connexion occupée par une lecture en
        /// cours (écriture faite pendant le parcours d'un lecteur) laisse la place à une connexion du pool, comme le
        /// réplicateur écrit sur la sienne.
        /// </summary>
        public NoReturns TraitementOperation(ProgressTraitment Traitment, RepEnvironment Environment, IDbConnection SqlConnection)
        {
            bool Pris = SqlConnection == null || RepGestionSQL.SqlDirectConnection.Occupee(SqlConnection);
            if (Pris) SqlConnection = Environment.Daemon.SqlPool.GetConnection(Traitment);
            OperationProgressTraitment = Traitment;
            this.Environment = Environment;
            this.SqlConnection = SqlConnection;
            try
            {
                IDbTransaction Transaction = null;
                try { Transaction = SqlConnection.BeginTransaction(); }
                catch (InvalidOperationException) { }
                try
                {
                    ContexteApplication Contexte = new ContexteApplication(Traitment, SqlConnection) { Operation = this, NUR = Environment == null ? 0 : Environment.NUR };
                    Contexte.Appliquer(Instructions, null);
                    if (Transaction != null) Transaction.Commit();
                    return Contexte.NoReturns;
                }
                catch
                {
                    if (Transaction != null) Transaction.Rollback();
                    throw;
                }
            }
            finally
            {
                if (Pris) Environment.Daemon.SqlPool.Delock(SqlConnection);
            }
        }
    }
}

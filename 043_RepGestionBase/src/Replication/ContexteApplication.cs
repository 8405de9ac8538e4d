using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using TemplateObjet;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Application d'un lot d'instructions sur une connexion : commandes paramétrées, clés reçues par les
    /// insertions (par instruction et par MagicNumber), champs de lien en attente et résultats (NoReturns).
    /// </summary>
    public class ContexteApplication
    {
        public readonly IDbConnection Connection;
        public readonly ProgressTraitment Traitment;
        /// <summary>L'opération appliquée (TraitementOperation), pour les instructions d'extension</summary>
        public Operation Operation;
        public readonly NoReturns NoReturns = new NoReturns();
        public readonly Dictionary<long, string> Magics = new Dictionary<long, string>();
        public readonly Dictionary<long, string> Cles = new Dictionary<long, string>();
        public readonly Dictionary<long, Fields> Liens = new Dictionary<long, Fields>();
        public readonly Dictionary<long, object> AutoCalculs = new Dictionary<long, object>();
        /// <summary>Numéro du réplicateur qui applique le lot (les numéros de débit le portent).</summary>
        public int NUR;
        private IDbCommand _Command;
        private int _Savepoint;
        private readonly Dictionary<string, HashSet<string>> _Colonnes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public ContexteApplication(ProgressTraitment Traitment, IDbConnection Connection)
        {
            this.Traitment = Traitment;
            this.Connection = Connection;
        }

        /// <summary>
        /// Ajoute Valeur comme paramètre de la commande en préparation et rend son nom. Les textes partent sans
        /// type : PostgreSQL les prend au type de la colonne.
        /// </summary>
        public string Parametre(object Valeur)
        {
            IDbDataParameter Param = _Command.CreateParameter();
            Param.ParameterName = "p" + _Command.Parameters.Count;
            if (Valeur is Enum) Valeur = Convert.ToInt64(Valeur);
            if (Valeur is string && Param is NpgsqlParameter) ((NpgsqlParameter)Param).NpgsqlDbType = NpgsqlDbType.Unknown;
            Param.Value = Valeur ?? DBNull.Value;
            _Command.Parameters.Add(Param);
            return "@" + Param.ParameterName;
        }

        /// <summary>
        /// Vrai si la table porte la colonne (colonnes lues du catalogue, une fois par table).
        /// </summary>
        public bool AColonne(string Table, string Colonne)
        {
            HashSet<string> Colonnes;
            if (!_Colonnes.TryGetValue(Table, out Colonnes))
            {
                Colonnes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (IDbCommand Command = Connection.CreateCommand())
                {
                    Command.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_name = @t AND table_schema = current_schema()";
                    IDbDataParameter Param = Command.CreateParameter();
                    Param.ParameterName = "t";
                    Param.Value = Table.ToLower();
                    Command.Parameters.Add(Param);
                    using (IDataReader Reader = Command.ExecuteReader())
                        while (Reader.Read()) Colonnes.Add(Reader.GetString(0));
                }
                _Colonnes[Table] = Colonnes;
            }
            return Colonnes.Contains(Colonne);
        }

        /// <summary>
        /// Commence une commande ; Parametre y ajoute les valeurs.
        /// </summary>
        public IDbCommand Commande()
        {
            _Command = Connection.CreateCommand();
            return _Command;
        }

        public int Execute(string Sql)
        {
            using (IDbCommand Command = _Command ?? Commande())
            {
                _Command = null;
                Command.CommandText = Sql;
                return Command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Exécute Sql et rend la colonne Colonne de la première ligne rendue (null sans ligne, "" sans colonne ou NULL).
        /// </summary>
        public string ExecuteRetour(string Sql, string Colonne)
        {
            using (IDbCommand Command = _Command ?? Commande())
            {
                _Command = null;
                Command.CommandText = Sql;
                using (IDataReader Reader = Command.ExecuteReader())
                {
                    if (!Reader.Read()) return null;
                    for (int i = 0; i < Reader.FieldCount; i++)
                        if (string.Equals(Reader.GetName(i), Colonne, StringComparison.OrdinalIgnoreCase))
                            return Reader.IsDBNull(i) ? "" : Convert.ToString(Reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                    return "";
                }
            }
        }

        /// <summary>
        /// Applique les instructions dans l'ordre ; celles dont Erreur est faux sont isolées par un point de
        /// sauvegarde : leur échec est annulé seul et n'arrête pas le lot.
        /// </summary>
        public void Appliquer(IEnumerable<Instruction> Instructions, Instruction Parent)
        {
            foreach (Instruction Inst in Instructions)
            {
                if (Traitment != null) Traitment.CancelCheck();
                Fields Lies;
                if (Liens.TryGetValue(Inst.IdInsttruction, out Lies))
                    foreach (Field Lie in Lies) Inst.Completer(Lie);
                if (Inst.Erreur)
                {
                    Inst.Appliquer(this, Parent);
                    continue;
                }
                string Point = "instruction" + (++_Savepoint);
                Execute("SAVEPOINT " + Point);
                try
                {
                    Inst.Appliquer(this, Parent);
                    Execute("RELEASE SAVEPOINT " + Point);
                }
                catch (Exception)
                {
                    Execute("ROLLBACK TO SAVEPOINT " + Point);
                }
            }
        }

        /// <summary>
        /// Retient la clé reçue par une insertion : résultat, MagicNumber, et champ no_&lt;table&gt; à porter
        /// aux instructions liées.
        /// </summary>
        public void Cle(Instruction Inst, string No_Interne)
        {
            Cles[Inst.IdInsttruction] = No_Interne;
            Magics[Inst.MagicNumber.Magic] = No_Interne;
            NoReturns.Add(new NoReturn(Inst.NomTable, No_Interne, Inst.IdInsttruction));
            foreach (long Lien in Inst.Liens)
            {
                Fields Lies;
                if (!Liens.TryGetValue(Lien, out Lies)) Liens[Lien] = Lies = new Fields();
                Lies.Add(new Field(Inst.NoInterneColonne, No_Interne));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using logger;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Lecture directe en base : à l'exécution, une connexion est prise (au pool ou donnée), RawTraitement
    /// est levé une fois avec la connexion prête, puis chaque requête est lancée et DatasTraitment est levé
    /// avec son lecteur ouvert (le traitement parcourt les lignes par DataReader.Read()).
    /// Le lecteur est lui-même un ProgressTraitment : il peut servir de source à une autre lecture, et
    /// CancelCheck suit l'annulation du traitement qui l'a lancé.
    /// </summary>
    public class SQLDirectReader : ProgressTraitment
    {
        public delegate void DataTraitmentEventHandler(SQLDirectReader Reader, SQLReaderResult SqlDataResult);
        public delegate void RawTraitementEventHandler(SQLDirectReader Reader);

        /// <summary>
        /// Levé pour chaque requête, avec son lecteur ouvert.
        /// </summary>
        public event DataTraitmentEventHandler DatasTraitment;

        /// <summary>
        /// Levé une fois la connexion prête, avant les requêtes : pour travailler directement sur SQLConnection.
        /// </summary>
        public event RawTraitementEventHandler RawTraitement;

        /// <summary>
        /// Levé une fois la connexion prête, avant RawTraitement et les requêtes (réglages de la connexion).
        /// </summary>
        public event RawTraitementEventHandler EvDatasTraitement;

        /// <summary>
        /// Délai maximal d'une requête en millisecondes (négatif : celui du pilote, 0 : sans limite).
        /// </summary>
        public int QueryTimeOut = -1;

        /// <summary>
        /// Données passées à Execute.
        /// </summary>
        public object[] ContextDatas = new object[0];

        /// <summary>
        /// Donnée libre du traitement (reprise de la source à l'exécution si elle n'est pas posée).
        /// </summary>
        public object ContextData;

        /// <summary>
        /// Résultat rangé par les traitements de données.
        /// </summary>
        public object ContextReturnData;

        private readonly ISqlConnectionsPool _Pool;
        private readonly List<SQLQuery> _Queries = new List<SQLQuery>();
        private IDbConnection _SQLConnection;
        private ProgressTraitment _Source;

        public SQLDirectReader(ISqlConnectionsPool Pool)
            : base(new ULog("Lecture SQL"), "Lecture SQL")
        {
            _Pool = Pool;
        }

        public SQLDirectReader(ISqlConnectionsPool Pool, string Query)
            : this(Pool, new SQLQuery(0, Query))
        {
        }

        public SQLDirectReader(ISqlConnectionsPool Pool, params SQLQuery[] Queries)
            : base(new ULog("Lecture SQL"), "Lecture SQL")
        {
            _Pool = Pool;
            if (Queries != null) _Queries.AddRange(Queries);
        }

        public SQLDirectReader(IDbConnection SQLConnection)
            : base(new ULog("Lecture SQL"), "Lecture SQL")
        {
            _SQLConnection = SQLConnection;
        }

        public SQLDirectReader(IDbConnection SQLConnection, string Query)
            : this(SQLConnection, new SQLQuery(0, Query))
        {
        }

        public SQLDirectReader(IDbConnection SQLConnection, params SQLQuery[] Queries)
            : base(new ULog("Lecture SQL"), "Lecture SQL")
        {
            _SQLConnection = SQLConnection;
            if (Queries != null) _Queries.AddRange(Queries);
        }

        /// <summary>
        /// Connexion en cours d'utilisation (pendant l'exécution, ou celle donnée au constructeur).
        /// </summary>
        public IDbConnection SQLConnection
        {
            get { return _SQLConnection; }
        }

        /// <summary>
        /// Les requêtes lancées par Execute.
        /// </summary>
        public List<SQLQuery> Queries
        {
            get { return _Queries; }
        }

        /// <summary>
        /// Traitement qui a lancé la lecture.
        /// </summary>
        public ProgressTraitment Source
        {
            get { return _Source; }
        }

        /// <summary>
        /// Ajoute un traitement de données (écriture chaînée).
        /// </summary>
        public SQLDirectReader OnData(DataTraitmentEventHandler Handler)
        {
            DatasTraitment += Handler;
            return this;
        }

        /// <summary>
        /// Lève CancelException si la lecture ou le traitement qui l'a lancée est annulé.
        /// </summary>
        public new void CancelCheck()
        {
            if (_Source != null) _Source.CancelCheck();
            base.CancelCheck();
        }

        public void Execute()
        {
            Execute((ProgressTraitment)null);
        }

        /// <summary>
        /// Exécute la lecture hors traitement, ContextDatas étant remis aux traitements.
        /// </summary>
        public void Execute(params object[] ContextDatas)
        {
            Execute((ProgressTraitment)null, ContextDatas);
        }

        /// <summary>
        /// Exécute la lecture pour une fenêtre : curseur d'attente sur la fenêtre le temps de la lecture.
        /// </summary>
        public void Execute(Form Owner, params object[] ContextDatas)
        {
            Cursor Avant = Owner != null ? Owner.Cursor : null;
            if (Owner != null) Owner.Cursor = Cursors.WaitCursor;
            try
            {
                Execute((ProgressTraitment)null, ContextDatas);
            }
            finally
            {
                if (Owner != null) Owner.Cursor = Avant;
            }
        }

        /// <summary>
        /// Exécute la lecture dans le traitement Source (annulation suivie), ContextDatas étant remis aux traitements.
        /// Une connexion prise au pool lui est rendue à la fin, même en cas d'erreur.
        /// </summary>
        public void Execute(ProgressTraitment Source, params object[] ContextDatas)
        {
            _Source = Source;
            if (Source is SQLDirectReader && this.ContextData == null) this.ContextData = ((SQLDirectReader)Source).ContextData;
            // Sans données passées, ContextDatas est le tableau posé dans ContextData (les données du traitement repris).
            this.ContextDatas = ContextDatas != null && ContextDatas.Length > 0 ? ContextDatas : (this.ContextData as object[] ?? new object[0]);
            CancelCheck();

            bool Pris = false;
            if (_Pool != null && _SQLConnection == null)
            {
                _SQLConnection = _Pool.GetConnection(this);
                Pris = true;
            }
            try
            {
                if (EvDatasTraitement != null) EvDatasTraitement(this);
                if (RawTraitement != null) RawTraitement(this);
                foreach (SQLQuery Query in _Queries)
                {
                    CancelCheck();
                    IDbCommand Command = CreateCommand(Query.Query);
                    try
                    {
                        using (IDataReader Reader = Command.ExecuteReader())
                        {
                            if (DatasTraitment != null) DatasTraitment(this, new SQLReaderResult(Query, Reader));
                        }
                    }
                    finally
                    {
                        CloseCommand(Command);
                    }
                }
            }
            finally
            {
                if (Pris)
                {
                    IDbConnection Connection = _SQLConnection;
                    _SQLConnection = null;
                    _Pool.Delock(Connection);
                }
            }
        }

        /// <summary>
        /// Crée une commande sur la connexion en cours, avec le délai QueryTimeOut.
        /// </summary>
        public IDbCommand CreateCommand(string Query)
        {
            if (_SQLConnection == null) throw new InvalidOperationException("Aucune connexion : la commande se crée pendant Execute");
            IDbCommand Command = _SQLConnection.CreateCommand();
            if (!(Command is SQLCommand)) Command = new SQLCommand(Command);
            Command.CommandText = Query;
            if (QueryTimeOut >= 0) Command.CommandTimeout = QueryTimeOut / 1000;
            return Command;
        }

        public void CloseCommand(IDbCommand Command)
        {
            if (Command != null) Command.Dispose();
        }

        /// <summary>
        /// Traitement tout fait : la première colonne de la première ligne dans ContextReturnData (null sans ligne ou NULL).
        /// </summary>
        public static void ReadScalarDataTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            Reader.ContextReturnData = null;
            if (SqlDataResult.DataReader.Read() && !SqlDataResult.DataReader.IsDBNull(0))
                Reader.ContextReturnData = SqlDataResult.DataReader.GetValue(0);
        }

        /// <summary>
        /// Lit Sql sur une connexion du pool, ses valeurs passées en paramètres (@p0, @p1...) : Ligne est appelée pour
        /// chaque ligne lue (annulation suivie par Source).
        /// </summary>
        public static void Lire(ISqlConnectionsPool Pool, ProgressTraitment Source, string Sql, Action<IDataRecord> Ligne, params object[] Valeurs)
        {
            SQLDirectReader r = new SQLDirectReader(Pool);
            r.RawTraitement += delegate (SQLDirectReader Reader)
            {
                IDbCommand c = Reader.CreateCommand(Sql);
                try
                {
                    for (int i = 0; i < Valeurs.Length; i++)
                    {
                        IDbDataParameter p = c.CreateParameter();
                        p.ParameterName = "p" + i;
                        p.Value = Valeurs[i] ?? DBNull.Value;
                        c.Parameters.Add(p);
                    }
                    using (IDataReader d = c.ExecuteReader())
                        while (d.Read()) { Reader.CancelCheck(); Ligne(d); }
                }
                finally { Reader.CloseCommand(c); }
            };
            r.Execute(Source);
        }
    }
}

using System;
using System.Data;
using System.Windows.Forms;
using Npgsql;
using RepClient;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;

namespace RepDaemon.Utilitaires
{
    /// <summary>
    /// Utilitaire technique du service de réplication, sur la base de sa configuration : une fenêtre facultative
    /// pour ses choix (OnUserInterfaceLaunch / OnUserInterfaceLaunched), puis Run, avec une connexion à la base,
    /// son schéma et un journal.
    /// </summary>
    public abstract class IUtilitaires
    {
        /// <summary>
        /// Niveau d'une ligne du journal de l'utilitaire.
        /// </summary>
        public enum LogType
        {
            Titre,
            Step,
            Infos
        }

        public RepConfig Configuration = new RepConfig();
        public global::IOLicence.IOLicence Licence;
        /// <summary>Environnement du service qui lance l'utilitaire (son NUR) ; null hors du service</summary>
        public RepGestionBase.RepEnvironment LicenceEnvironment;
        protected IDbConnection SqlConnection;
        protected InfoTables Schema;
        private ProgressTraitment _Traitment;

        /// <summary>
        /// Fenêtre des choix de l'utilitaire ; null s'il n'en a pas.
        /// </summary>
        public virtual Form OnUserInterfaceLaunch()
        {
            return null;
        }

        /// <summary>
        /// Lit les choix faits dans la fenêtre ; rend le texte qui les résume ("" par défaut).
        /// </summary>
        public virtual string OnUserInterfaceLaunched(Form InterfaceUtilisateur)
        {
            return "";
        }

        public abstract void Run(ProgressTraitment Traitment);

        /// <summary>
        /// Lance l'utilitaire pour la configuration et la licence du service.
        /// </summary>
        public void Execute(ProgressTraitment Traitment, RepConfig Configuration, global::IOLicence.IOLicence Licence)
        {
            _Traitment = Traitment;
            this.Configuration = Configuration;
            this.Licence = Licence;
            Run(Traitment);
        }

        /// <summary>
        /// Ouvre la connexion à la base de la configuration (SQLServerURL) ; LireSchema : lit aussi son schéma.
        /// </summary>
        protected void SqlConnexion(bool LireSchema)
        {
            SqlDeconnexion();
            NpgsqlConnection Connection = new NpgsqlConnection(new SqlConnectionsPool(Configuration.SQLServerURL).ConnectionString);
            Connection.Open();
            SqlConnection = new SQLDbConnection(Connection);
            if (LireSchema) Schema = InfoTables.GetShema(SqlConnection);
        }

        protected void SqlDeconnexion()
        {
            if (SqlConnection != null) SqlConnection.Dispose();
            SqlConnection = null;
        }

        /// <summary>
        /// Commande sur la connexion ouverte, sans limite de durée. Ses lignes sont lues d'un coup : d'autres
        /// commandes peuvent passer sur la connexion pendant qu'on les parcourt.
        /// </summary>
        protected IDbCommand CreateQuery(string Query)
        {
            IDbCommand Command = SqlConnection.CreateCommand();
            Command.CommandText = Query;
            Command.CommandTimeout = 0;
            return new CommandeLue(Command);
        }

        private sealed class CommandeLue : SQLCommand
        {
            public CommandeLue(IDbCommand Commande) : base(Commande) { }

            public override IDataReader ExecuteReader(CommandBehavior Behavior)
            {
                DataTable Lignes = new DataTable();
                using (IDataReader Lecteur = base.ExecuteReader(Behavior)) Lignes.Load(Lecteur);
                return new SQLDataReader(Lignes.CreateDataReader());
            }
        }

        /// <summary>
        /// S'assure que le service de réplication de la configuration ne tourne pas (rien n'écoute sur son port) :
        /// sinon l'utilitaire est arrêté par une exception.
        /// </summary>
        protected void AssureRepIsNotOnline(ProgressTraitment Traitment)
        {
            Log(LoadResources.LoadPack.Translate("Vérification de l'arrêt du service de réplication"), LogType.Step);
            string Hote = string.IsNullOrEmpty(Configuration.ListenAddress) || Configuration.ListenAddress == "0.0.0.0" ? "127.0.0.1" : Configuration.ListenAddress;
            bool EnLigne = false;
            using (System.Net.Sockets.TcpClient Client = new System.Net.Sockets.TcpClient())
            {
                try
                {
                    EnLigne = Client.ConnectAsync(Hote, Configuration.ListenPort).Wait(2000) && Client.Connected;
                }
                catch (AggregateException)
                {
                }
            }
            if (EnLigne)
                throw new InvalidOperationException(LoadResources.LoadPack.StringFormat("Le service de réplication écoute encore sur {0}:{1} : arrêtez-le avant de lancer cet utilitaire.", Hote, Configuration.ListenPort));
        }

        protected void CancelCheck()
        {
            if (_Traitment != null) _Traitment.CancelCheck();
        }

        protected void Log(string Message, LogType Type)
        {
            if (_Traitment == null) return;
            switch (Type)
            {
                case LogType.Titre: _Traitment.Logs.Info("{0}", Message); break;
                case LogType.Step: _Traitment.Logs.DoStep("{0}", Message); break;
                default: _Traitment.Logs.Info("{0}", Message); break;
            }
        }
    }
}

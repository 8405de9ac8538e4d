using IOLicence;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    /// <summary>
    /// Environnement d'un travail du réplicateur : le service qui l'exécute, l'utilisateur pour qui il tourne
    /// (paramètres, droits), le magasin et le numéro du réplicateur (NUR).
    /// </summary>
    public partial class RepEnvironment
    {
        public readonly ReplicationDaemon Daemon;
        public IParamsValues UserParams;
        public Rights Rights = new Rights(false);
        public string NoMagasin;
        public int NUR;

        /// <summary>Identifiant de la licence du service</summary>
        public string LicenceID { get { return Daemon.Licence.LicenceID; } }

        public RepEnvironment(ReplicationDaemon Daemon, IParamsValues UserParams, string NoMagasin)
        {
            this.Daemon = Daemon;
            this.UserParams = UserParams;
            this.NoMagasin = NoMagasin;
        }
    }
}

namespace RepGestionBase
{
    /// <summary>
    /// Environnement d'un travail du réplicateur : le service qui l'exécute (sa base), le magasin.
    /// </summary>
    public partial class RepEnvironment
    {
        public readonly ReplicationDaemon Daemon;
        public string NoMagasin;

        public RepEnvironment(ReplicationDaemon Daemon, string NoMagasin)
        {
            this.Daemon = Daemon;
            this.NoMagasin = NoMagasin;
        }
    }
}

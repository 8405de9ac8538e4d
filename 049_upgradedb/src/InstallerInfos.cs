namespace upgrade_db
{
    /// <summary>Programme d'installation de PostgreSQL prêt sur le disque.</summary>
    public class InstallerInfos
    {
        public readonly string FileName;
        public readonly string Version;
        /// <summary>Téléchargé par l'utilitaire (et donc à supprimer après usage).</summary>
        public readonly bool Downloaded;
        public readonly bool x64;

        public InstallerInfos(string FileName, string Version, bool Downloaded, bool x64)
        {
            this.FileName = FileName;
            this.Version = Version;
            this.Downloaded = Downloaded;
            this.x64 = x64;
        }
    }
}

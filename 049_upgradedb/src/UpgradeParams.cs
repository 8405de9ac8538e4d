using System;

namespace upgrade_db
{
    /// <summary>
    /// Ce que la migration doit faire, établi par DatabaseUpgrader.GetUpgradeParams : les
    /// répertoires de l'installation courante et de la nouvelle, la version visée et son
    /// programme d'installation.
    /// </summary>
    public class UpgradeParams
    {
        /// <summary>Vide quand il n'y a pas exactement une installation.</summary>
        public string CurrentPgPath = "";
        public string NewPgPath = "";
        public Version NewVersion = null;
        /// <summary>Programme d'installation local ; vide, il sera téléchargé.</summary>
        public string SetupPath = "";
        /// <summary>Même version majeure : l'installation se fait par-dessus la courante, sans migration de données.</summary>
        public bool IsMinorInstall = false;
        public bool DeleteSetupAfter = false;

        /// <summary>
        /// Il faut lancer l'installation tant que la nouvelle version n'est pas en place dans
        /// NewPgPath.
        /// </summary>
        public bool HaveToInstall
        {
            get
            {
                Version Installed = PostgreSqlUtils.ReadVersionFromBaseDir(NewPgPath);
                return Installed == null || NewVersion == null || Installed < NewVersion;
            }
        }

        /// <summary>La version à installer est en 64 bits sur un système 64 bits.</summary>
        public bool Getx64()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}

using System;

namespace upgrade_db
{
    /// <summary>
    /// Arguments de la ligne de commande (UpgradeDb.GetUpgradeArgs).
    /// </summary>
    public class UpgradeDbArgs
    {
        /// <summary>wait-until : heure programmée ; la valeur par défaut est passée, donc sans attente.</summary>
        public DateTime WaitUntil = DateTime.MinValue;
        /// <summary>break : lit la configuration puis sort sans rien migrer.</summary>
        public bool Sortie = false;
        /// <summary>pgPath : répertoire d'installation de PostgreSQL à migrer ; vide, il est cherché sous Program Files.</summary>
        public string PgPath = "";
        /// <summary>Version attendue de l'installation trouvée (null : toute version).</summary>
        public Version ToUpgradeVersion = null;
    }
}

using NetworkLayer.Utilitaires;

namespace RepClient
{
    /// <summary>
    /// Configuration d'un service de réplication : son port d'écoute, ses accès à la base
    /// (lecture-écriture, lecture seule) et le répertoire des outils de sauvegarde de la base.
    /// </summary>
    public class RepConfig
    {
        public short ListenPort = 3000;
        public VNWURL SQLServerURL = new VNWURL();
        public VNWURL SQLServerROURL = new VNWURL();
        /// <summary>Répertoire bin du serveur PostgreSQL (pg_dump, psql...), finissant par un séparateur.</summary>
        public string BddSaveUtilities = "";
    }
}

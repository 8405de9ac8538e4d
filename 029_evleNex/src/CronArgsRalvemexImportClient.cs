using NetworkLayer.Utilitaires;
using TemplateObjet;

namespace evleNex
{
    /// <summary>
    /// Paramètres de l'importation des clients (fichier clients.csv lu sur le FTP ou dans le dossier de URL).
    /// </summary>
    public class CronArgsRalvemexImportClient : SerializableXml<CronArgsRalvemexImportClient>
    {
        public VNWURL URL = new VNWURL();

        /// <summary>
        /// Magasin des familles de clients créées
        /// </summary>
        public string No_Magasin = "";

        /// <summary>
        /// Type des cartes créées
        /// </summary>
        public string No_Type_Carte = "";
    }
}

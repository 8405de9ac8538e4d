using NetworkLayer.Utilitaires;
using TemplateObjet;

namespace evleNex
{
    /// <summary>
    /// Paramètres de l'importation des ventes (fichiers ventes* lus sur le FTP ou dans le dossier de URL).
    /// </summary>
    public class CronArgsRalvemexImportVente : SerializableXml<CronArgsRalvemexImportVente>
    {
        public VNWURL URL = new VNWURL();

        /// <summary>
        /// Type des cartes créées pour les clients des tickets
        /// </summary>
        public string No_Type_Carte = "";

        /// <summary>
        /// Vendeur porté par les lignes et détails importés
        /// </summary>
        public string No_Vendeur = "";
    }
}

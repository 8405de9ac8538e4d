using NetworkLayer.Utilitaires;
using TemplateObjet;

namespace melbeRia
{
    /// <summary>
    /// Paramètres de l'importation des clients : fichiers ClientPrivate* des autres licences, lus sur le
    /// FTP ou dans le dossier de URL.
    /// </summary>
    public class CronArgsImportClient : SerializableXml<CronArgsImportClient>
    {
        public VNWURL URL = new VNWURL();
    }
}

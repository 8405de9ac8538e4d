using System.Collections.Generic;
using TemplateObjet;

namespace galreTo
{
    /// <summary>
    /// Pour synschroniser entre 1 Adherent Garant et 1 PointVente 
    /// </summary>
    public class AdherentSync
    {
        //Order et NumeroHistorique récupéré lors de l'importation
        public long No_Reglement;
        public long No_Port;
        public long No_Vendeur;

        //Variables pour le modèle
        public string URL = "https://server-tests.example:8443";
        /// <summary>
        /// Starts as an empty string, not null, like the other text settings.
        /// </summary>
        public string UserName = "";
        public string Password = "";
        public string Code_Adherent = "";
        /// <summary>
        /// Created empty so a new instance never holds a null shop list.
        /// </summary>
        public List<string> Magasins = new List<string>();
        public string No_Param_Referencier = "";

        //A ne pas paramètrer
        public int Caisse = 99;//Caisse de préférence ajouté en paramètre si plusieurs Adherents sont sur le même PV 
        /// <summary>
        /// Catalogue import and order export both default to on, so a new instance runs both steps
        /// until one is switched off.
        /// </summary>
        public bool ImportationRef = true;
        public bool ExportationCde = true;
    }

    /// <summary>
    /// Les arguments du CRON pour la synchonisation avec le serveur Garant
    /// </summary>
    public class CronArgsGarant : TemplateObjet.SerializableXml<CronArgsGarant>
    {
        /// <summary>
        /// TRUE si l'on relance une synchronisation totale 
        /// </summary>
        public bool SynchroTotal;

        /// <summary>
        /// Configuration pour le serveur Garant
        /// </summary>
        public NetworkLayer.Utilitaires.VNWURL URL = new NetworkLayer.Utilitaires.VNWURL();

        /// <summary>
        /// subject du mail à envoyer
        /// </summary>
        public string EmailSubject = "";

        /// <summary>
        /// Email où envoyer les logs du garant pour supervision
        /// </summary>
        public string EmailAddress = "";
        
        /// <summary>
        /// Created with the class, so a new instance always has member settings with their
        /// defaults.
        /// </summary>
        public AdherentSync AdherentSync = new AdherentSync();
    }
}

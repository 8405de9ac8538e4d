/*
 * Defines the settings objects and the plugin registration for a family of scheduled import and
 * export tasks named Ralvemex. CronArgsRalvemexImport and CronArgsRalvemex each derive from
 * SerializableXml parameterised by their own type. They hold a destination URL, a report email
 * and, for the export, selection flags, store identifiers, a day count and a list of transport
 * codes. PlugInfos plugs into the host through its overrides. SetParamsList registers one option
 * category with four locally stored parameters. GetEntries publishes six cron tasks, each tied to
 * a task type and an argument type name, all under one menu path.
 */
using System.Collections.Generic;
using RepGestionBase;
using TemplateObjet;
using ParamsControl = TemplateObjet.ParamsControl;
using NetworkLayer.Utilitaires;
using IOLicence;
using norroZo.Utilitaire;


namespace evleNex
{
    /// <summary>
    /// Paramètres de la mise à jour de transfert
    /// </summary>
    public class CronArgsRalvemexImport : SerializableXml<CronArgsRalvemexImport>
    {
        /// <summary>
        /// Destination handed to the task, next to EmailAddress; it is created with the object, so
        /// a new instance never starts with a null URL.
        /// </summary>
        public VNWURL URL = new VNWURL();

        /// <summary>
        /// Email destinataire du compte rendu de traitement
        /// </summary>
        public string EmailAddress = "";

        /// <summary>
        /// Libellé du message à envoyer
        /// </summary>
        public string EmailSubject = "";
    }

    /// <summary>
    /// Settings for the export task; every field has a default, so a freshly created instance is
    /// usable before any value is loaded.
    /// </summary>
    public class CronArgsRalvemex : SerializableXml<CronArgsRalvemex>
    {
        /// <summary>
        /// The four Export flags and Compression are left at false, so a new settings object
        /// selects no export kind and no compression until they are set.
        /// </summary>
        public bool ExportArticle;

        public bool ExportCde;

        public bool ExportTranfert;

        public bool ExportCdeClient;

        public bool Compression;

        public VNWURL URL = new VNWURL();

        /// <summary>
        /// Code Société
        /// </summary>
        public string CodeSociete = "";

        /// <summary>
        /// No magasin
        /// </summary>
        public string No_Magasin = "";

        /// <summary>
        /// No Si_Site
        /// </summary>
        public string No_Si_Site = "";

        /// <summary>
        /// Jour 
        /// </summary>
        public int NJour = 5;


        /// <summary>
        /// Liste des codes transports
        /// </summary>
        public List<CodeTransPort> CodeTransPorts = new List<CodeTransPort>();

        /// <summary>
        /// Pairs a transport code with a carrier number; instances live in CodeTransPorts, and both
        /// strings start empty rather than null.
        /// </summary>
        public class CodeTransPort
        {
            /// <summary>
            /// Code
            /// </summary>
            public string Code = "";

            /// <summary>
            /// Carrier number paired with Code; empty until configured.
            /// </summary>
            public string No_Transporteur = "";
        }


        /// <summary>
        /// Email destinataire du compte rendu de traitement
        /// </summary>
        public string EmailAddress = "";

        /// <summary>
        /// Libellé du message à envoyer
        /// </summary>
        public string EmailSubject = "";
        
        /// <summary>
        /// Unlike the other string settings, this one starts with a fixed code instead of an empty
        /// string.
        /// </summary>
        public string CodeTransport = "ZIEGLER";
    }


    /// <summary>
    /// Plugin descriptor read by the host: a name, a specifics key, option parameters and the list
    /// of schedulable task entries.
    /// </summary>
    public class PlugInfos : PlugIns.Plugin
    {
        /// <summary>
        /// Création des paramètres
        /// </summary>
        /// <param name="Params"></param>
        public override void SetParamsList(ParamsControl.ParamsSet Params)
        {
            // The base parameters are kept, and the Ralvemex category and its entries are added
            // after them.
            base.SetParamsList(Params);
            // Creates the category under OptionsGenerales with key Ralvemex; each parameter below
            // names that key to attach itself to it.
            Params.AddCategory(new ParamsControl.ParamCategory("OptionsGenerales", "Ralvemex", LoadResources.LoadPack.Translate("Option PL-P8-02122-0232"), ""));
            // This line and the next two add integer file counters for article, order and transfer
            // files, each defaulting to 1 and stored locally; other code finds them by these keys.
            Params.AddParam(new ParamsControl.Param("Ralvemex", "ralvemexcptarticle", LoadResources.LoadPack.Translate("Compteur de fichier article"), ParamsControl.ParamType.ttInteger, 1, ParamsControl.ParamLocation.Local, LoadResources.LoadPack.Translate("")));
            Params.AddParam(new ParamsControl.Param("Ralvemex", "ralvemexcptcde", LoadResources.LoadPack.Translate("Compteur de fichier commande"), ParamsControl.ParamType.ttInteger, 1, ParamsControl.ParamLocation.Local, LoadResources.LoadPack.Translate("")));
            Params.AddParam(new ParamsControl.Param("Ralvemex", "ralvemexcpttra", LoadResources.LoadPack.Translate("Compteur de fichier transfert"), ParamsControl.ParamType.ttInteger, 1, ParamsControl.ParamLocation.Local, LoadResources.LoadPack.Translate("")));
            // Combo text option whose default "16384" is the same string the client export stamps
            // into No_Monnaies on the vouchers it creates.
            Params.AddParam(new ParamsControl.Param("Ralvemex", "ralvemexcarte", LoadResources.LoadPack.Translate("Carte privilège"), ParamsControl.ParamType.ttStringComboText, "16384", ParamsControl.ParamLocation.Local, LoadResources.LoadPack.Translate("")));


        }

        /// <summary>
        /// Identifier the host uses for this plugin.
        /// </summary>
        protected override string GetName()
        {
            return "ralrifen-Ralvemex";
        }

        /// <summary>
        /// Key of the specific need this plugin depends on; it matches the category key registered
        /// above.
        /// </summary>
        protected override string GetSpecificsNeed()
        {
            return "Ralvemex";
        }

        /// <summary>
        /// Declares the six schedulable tasks. Each entry gives a translated label, the task class
        /// to run, an argument type name as text, the shared translated menu path and CST_ALL as
        /// the only required right.
        /// </summary>
        protected override PlugIns.PluginEntry[] GetEntries()
        {
            return new PlugIns.PluginEntry[] {new PlugIns.PluginCronTache(LoadResources.LoadPack.Translate("PL-P8-02122-0232 exportation SED"),
                                                                           typeof(TacheRalvemex),
                                                                           "Ralvemex.ArgsRalvemex, Ralvemex",
                                                                           LoadResources.LoadPack.Translate("Import - Export/PL-P8-02122-0232"),
                                                                           new CSTRights[] { CSTRights.CST_ALL }),
                                              new PlugIns.PluginCronTache(LoadResources.LoadPack.Translate("PL-P8-02122-0232 mise à jour de transfert"),
                                                                           typeof(TacheRalvemexImport),
                                                                           "Ralvemex.ArgsRalvemexImport, Ralvemex",
                                                                           LoadResources.LoadPack.Translate("Import - Export/PL-P8-02122-0232"),
                                                                           new CSTRights[] { CSTRights.CST_ALL }),
                                          new PlugIns.PluginCronTache(LoadResources.LoadPack.Translate("PL-P8-02122-0232 exportation des clients"),
                                                                           typeof(TacheRalvemexClient),
                                                                           "Ralvemex.ArgsRalvemexClient, Ralvemex",
                                                                           LoadResources.LoadPack.Translate("Import - Export/PL-P8-02122-0232"),
                                                                           new CSTRights[] { CSTRights.CST_ALL }),
                                          new PlugIns.PluginCronTache(LoadResources.LoadPack.Translate("PL-P8-02122-0232 exportation des ventes"),
                                                                           typeof(TacheRalvemexVente),
                                                                           "Ralvemex.ArgsRalvemexVente, Ralvemex",
                                                                           LoadResources.LoadPack.Translate("Import - Export/PL-P8-02122-0232"),
                                                                           new CSTRights[] { CSTRights.CST_ALL }),
                                          new PlugIns.PluginCronTache(LoadResources.LoadPack.Translate("PL-P8-02122-0232 importation des clients"),
                                                                           typeof(TacheRalvemexImportClient),
                                                                           "Ralvemex.ArgsRalvemexImportClient, Ralvemex",
                                                                           LoadResources.LoadPack.Translate("Import - Export/PL-P8-02122-0232"),
                                                                           new CSTRights[] { CSTRights.CST_ALL }),
                                          new PlugIns.PluginCronTache(LoadResources.LoadPack.Translate("PL-P8-02122-0232 importation des ventes"),
                                                                           typeof(TacheRalvemexImportVente),
                                                                           "Ralvemex.ArgsRalvemexImportVente, Ralvemex",
                                                                           LoadResources.LoadPack.Translate("Import - Export/PL-P8-02122-0232"),
                                                                           new CSTRights[] { CSTRights.CST_ALL })
            };
        }
    }
}

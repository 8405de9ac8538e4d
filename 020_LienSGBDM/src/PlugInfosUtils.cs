/*
 * Declares this plugin's settings tree and defaults, then pushes two of the saved values into live
 * objects. SetParamsList adds categories under the root "System" category (replication, network,
 * the usual replicator, automatic connection) and fills them with typed parameters. It also adds
 * dependencies between some of those parameters. ApplyParams reads back the password prompt flag
 * and the SQL link count after the base class has applied its own values. The plugin is named
 * "Utilitaires" and exposes no entries.
 */
using System;
using System.Windows.Forms;
using TemplateObjet;
using LoadResources;
using PlugIns;
using TemplateObjet.ParamsControl;

namespace LienSGBDM
{
    public class PlugInfosUtils : PlugIns.Plugin
    {
        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            // A category takes its parent key first and its own key second. An empty parent makes
            // "System" the root, and the categories below hang from "System" or "Replication" by
            // those keys.
            Params.AddCategory(new ParamCategory("", "System", LoadPack.Translate("Paramétrage"), "paramSysteme"));
            Params.AddCategory(new ParamCategory("System", "Replication", LoadPack.Translate("Service de réplication"), ""));
            Params.AddCategory(new ParamCategory("System", "Network", LoadPack.Translate("Options réseau"), ""));
            Params.AddCategory(new ParamCategory("Replication", "RepConnect", 1000, LoadPack.Translate("Réplicateur usuel"), ""));

            // The only parameter stored with ParamLocation.Client; all the others use Any. Its
            // help text makes 0 disable the inactivity timeout, and 20 is the default.
            Params.AddParam(new Param("Replication", "IdleMaxTime", LoadPack.Translate("Temps maximum d'inactivité"), ParamType.Int, 20, ParamLocation.Client, LoadPack.Translate("Définit le temps d'inactivité maximum en minutes au bout duquel le profil est déconnecté pour des raisons de sécurité. 0 = désactivé.")));
            Params.AddParam(new Param("Network", "ParamsProxy", LoadPack.Translate("Mandataire, si existant"), ParamType.String, "", ParamLocation.Any, LoadPack.Translate("URL complète du mandataire, si votre réseau en est pourvu et que vous ne pouvez pas le contourner")));

            Params.AddParam(new Param("RepConnect", "ParamsRepLinkHost", LoadPack.Translate("Adresse ou nom d'hôte"), ParamType.String, "localhost", ParamLocation.Any, LoadPack.Translate("Indiquez ici l'adresse IP ou le nom de la machine qui héberge votre service de réplication")));
            // The port is typed as a string, so its default "3000" is kept as text rather than
            // checked as a number.
            Params.AddParam(new Param("RepConnect", "ParamsRepLinkPort", LoadPack.Translate("Port du service"), ParamType.String, "3000", ParamLocation.Any, LoadPack.Translate("Indiquez ici le port du service sur la machine distante")));
            Params.AddParam(new Param("RepConnect", "ParamsRepLinkActivateZip", LoadPack.Translate("Activer le support de compression"), ParamType.Bool, false, ParamLocation.Any, LoadPack.Translate("En cochant cette case, le terminal d'accès dialoguera avec votre service de réplication en mode compressé")));
            Params.AddParam(new Param("Replication", "ParamsRepAutoReconnect", LoadPack.Translate("Reconnexion automatique"), ParamType.Bool, false, ParamLocation.Any, LoadPack.Translate("Cochez cette case si vous désirez que lors d'une déconnexion, le logiciel vous propose de vous reconnecter...")));
            Params.AddParam(new Param("Replication", "ParamsRepAutoReconnectAskPassword", LoadPack.Translate("Reconnexion automatique : demander le mot de passe"), ParamType.Bool, true, ParamLocation.Any, LoadPack.Translate("Cochez cette case si vous désirez que lors d'une reconnexion automatique, le logiciel vous demande le mot de passe...")));
            // Ties the password prompt option to ParamsRepAutoReconnect being true. The same
            // pattern links the profile and password of automatic connection to ParamsAutoConnect
            // below.
            Params.AddDependency(new ParamDependency("ParamsRepAutoReconnectAskPassword", "ParamsRepAutoReconnect", true));

            Params.AddCategory(new ParamCategory("Replication", "RepConnectAuto", LoadPack.Translate("Connexion automatique"), ""));
            Params.AddParam(new Param("RepConnectAuto", "ParamsAutoConnect", 1000, LoadPack.Translate("Se connecter automatiquement"), ParamType.Bool, false, ParamLocation.Any, LoadPack.Translate("Cochez cette case pour se connecter automatiquement au démarrage du logiciel")));
            Params.AddParam(new Param("RepConnectAuto", "ParamsAutoConnectProfil", 1001, LoadPack.Translate("Nom du profil"), ParamType.String, "", ParamLocation.Any, LoadPack.Translate("Spécifiez le nom d'utilisateur à utiliser pour la connexion")));
            // Declared with ParamType.Password, unlike the other string settings.
            Params.AddParam(new Param("RepConnectAuto", "ParamsAutoConnectPassword", 1002, LoadPack.Translate("Mot de passe"), ParamType.Password, "", ParamLocation.Any, LoadPack.Translate("Mot de passe associé à l'utilisateur")));

            // Default 4; ApplyParams copies this value to the connection list's
            // MaxConcurrentConnect.
            Params.AddParam(new Param("Replication", "ParamsRepSQLLinks", 1003, LoadPack.Translate("Nombre de liens SQL"), ParamType.Int, 4, ParamLocation.Any, LoadPack.Translate("Plus ce nombre est grand (par exemple 5), et plus l'utilisation du programme sera fluide. Demandez à votre administrateur réseau en cas de doute.")));

            Params.AddDependency(new ParamDependency("ParamsAutoConnectProfil", "ParamsAutoConnect", true));
            Params.AddDependency(new ParamDependency("ParamsAutoConnectPassword", "ParamsAutoConnect", true));
        }

        /// <summary>
        /// base.ApplyParams runs first. Only these two values are pushed to live objects here.
        /// </summary>
        public override void ApplyParams(IParamsValues ParamsValues)
        {
            base.ApplyParams(ParamsValues);
            // Inverted: when the user is not asked for the password on reconnection, the
            // replicator keeps it. The default true therefore gives StorePassword false.
            SGBDM.Replicateur.StorePassword = !ParamsValues.GetBool("ParamsRepAutoReconnectAskPassword");
            SGBDM.ListeConnexions.MaxConcurrentConnect = ParamsValues.GetInt32("ParamsRepSQLLinks");
        }

        protected override string GetName()
        {
            return "Utilitaires";
        }

        /// <summary>
        /// An empty array, so the plugin adds settings only and no entries.
        /// </summary>
        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[0];
        }
    }
}

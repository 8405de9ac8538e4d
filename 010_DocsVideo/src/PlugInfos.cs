/*
 * Declares a help plugin for the plugin host, whose base Plugin class gets its name, priority and
 * menu entries through these overrides. Each entry pairs a translated menu label with the
 * IPluggable type that runs when it is chosen.
 */
using PlugIns;
using AvForm;

namespace DocsVideo
{
    /// <summary>
    /// Module de chargement de la documentation.
    /// </summary>
    public class PlugInfos : Plugin
    {
        protected override string GetName()
        {
            return "Aide";
        }

        public override void SetParamsList(TemplateObjet.ParamsControl.ParamsSet Params)
        {
            base.SetParamsList(Params);
        }

        /// <summary>
        /// Retourne les points d'entrées du plugin.
        /// </summary>
        /// <returns>Les points d'entrées du plugin.</returns>
        protected override PluginEntry[] GetEntries()
        {
            // The '|' is added once, so every label below starts with this shared translated part,
            // then the separator, then its own translated text.
            string strRubrique = LoadResources.LoadPack.Translate("&?") + "|";
            string strRubrique11 = LoadResources.LoadPack.Translate("&Zalvaren-info.fr");
            string strRubrique12 = LoadResources.LoadPack.Translate("&Les nouveautés de Polaris");
            string strRubrique13 = LoadResources.LoadPack.Translate("&Aide vidéo");

            // The array is rebuilt on every call, and each entry names its handler by type rather
            // than by instance.
            return new PluginEntry[]
                       {
                           new PluginMenuEntry("", strRubrique + strRubrique11, "", typeof (WebZalvaren)),
                           new PluginMenuEntry("", strRubrique + strRubrique12, "", typeof (WebWiki)),
                           new PluginMenuEntry("", strRubrique + strRubrique13, "", typeof (WebVideo))
                       };
        }

        protected override int GetPriority()
        {
            return 10001;
        }
    }
}

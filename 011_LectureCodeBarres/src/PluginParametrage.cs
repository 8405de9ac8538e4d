using LoadResources;
using PlugIns;
using System.Windows.Forms;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace LectureCodeBarres
{
    public class PluginParametrage : Plugin
    {
        /// <summary>
        /// Each setting is stored per station (ParamLocation.Poste) in the "System" group. Only key
        /// checking is on by default.
        /// </summary>
        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            // Paramètrage 
            //Le Params est un objet de type ParamsSet il contient tous les paramètres du Plugin
            //Par défaut l'objet Params appartient au Plugin et ne dois pas être détruit,
            //Il faut utilise Params.AddParam pour ajouter des paramètres

            // clé des codes barres
            Params.AddParam(new Param("System", "ParamsVerifeCle", LoadPack.Translate("Vérifier la clé des codes barres"), ParamType.Bool, true, ParamLocation.Poste, LoadPack.Translate("Vérifie la clé de contôle lors de la lecture d'un code barres")));

            // Possibilité d'utiliser des codes barres alpha-numérique
            Params.AddParam(new Param("System", "ParamsVerifeAlpha", LoadPack.Translate("Autorise les codes barres alpha-numériques"), ParamType.Bool, false, ParamLocation.Poste, LoadPack.Translate("Autorise les codes barres alpha-numériques lors des ventes")));

            // Recherche de codes barres partiel
            Params.AddParam(new Param("System", "ParamsCodeBarresparciel", LoadPack.Translate("Recherche de codes barres partiel"), ParamType.Bool, false, ParamLocation.Poste, LoadPack.Translate("Recherche de codes barres partiel")));

        }
        public override void ApplyParams(IParamsValues ParamsValues)
        {
            // Le ParamsValues est un objet temporaire qui contient une copie des valeurs du paramètrage options du plugin
            // On l'assigne à la liste de paramètres de base pour que les paramètres fonctionne
            base.ApplyParams(ParamsValues);
        }

        protected override string GetName()
        {
            return "LectureCodeBarres";
        }

        /// <summary>
        /// The plugin adds no entries; it only provides settings.
        /// </summary>
        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[] { };
        }

    }
}

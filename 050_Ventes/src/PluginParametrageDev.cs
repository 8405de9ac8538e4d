/*
 * Registers the "VentesNF525" plugin, which needs the "Dev" specifics tag, and adds two form
 * entries to the menu. Both entries sit under the translated sales root and share the same pair of
 * sale-browse rights. The parameter hooks add nothing of their own and pass straight to the base
 * Plugin.
 */
using RepCommon;
using RepGestionSQL;
using AvForm;
using TemplateObjet;
using ParamsControl = TemplateObjet.ParamsControl;
using TemplateObjet.API;
using LienSGBDM;
using VReport;
using LoadResources;
using GraphStat;
using IOLicence;
using RepGestionBase;
using AvSaisie.Lieur;
using PlugIns;
using DesignProgress;
using Browse;
using Port;
using CustomReports;
using System.Data.SqlClient;

namespace Ventes
{
	/// <summary>
	///  Le plugin de module spécifique de la gestion des ventes, devenant Ventes
	/// </summary>
	#region PluginParametrageDev

    public class PluginParametrageDev : Plugin
	{
		#region Plugin pour paramÈtre dev

        /// <summary>
        /// Declares no parameter of its own, so the list is whatever the base Plugin builds.
        /// </summary>
        public override void SetParamsList(ParamsControl.ParamsSet Params)
        {
            base.SetParamsList(Params);
        }

        /// <summary>
        /// Applique les paramÈtrage par exemple activation ou designation de style desktop.
        /// </summary>
        /// <param name="ParamsValues"></param>
        public override void ApplyParams(ParamsControl.IParamsValues ParamsValues)
        {
            base.ApplyParams(ParamsValues);
        }

        #endregion Plugin pour paramÈtre dev
        #region PluginAbstract

        protected override string GetName()
        {
            return "VentesNF525";
        }

        protected override string GetSpecificsNeed()
        {
            return "Dev";
        }

        protected override PluginEntry[] GetEntries()
        {
            // The trailing '|' joins the root to each label, so an entry path reads like
            // "&Ventes|&Vendre NF525" before translation.
            string rootMenu = LoadPack.Translate("&Ventes")+'|';
            // Each entry binds a menu path, a key string and the form type it opens to the same
            // two BrowseVente rights.
            return new PluginEntry[] 
            {
                new VFormPluginEntry("", rootMenu + LoadPack.Translate("&Vendre NF525"), 
                                    "ventes", typeof(AutoVenteNF525), new CSTRights[] {CSTRights.BrowseVente.Edit, CSTRights.BrowseVente.Lecture}),
                new VFormPluginEntry("", rootMenu + LoadPack.Translate("&Liste des ventes NF525"), 
                                    "listeventes", typeof(ListeVentesNF525), new CSTRights[] {CSTRights.BrowseVente.Edit, CSTRights.BrowseVente.Lecture}),
            };
        }

        #endregion PluginAbstract

    }
	#endregion PluginParametrageDev
}

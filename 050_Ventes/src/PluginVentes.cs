using System.Reflection;
using IOLicence;
using LoadResources;
using PlugIns;
using TemplateObjet.ParamsControl;

namespace Ventes
{
    /// <summary>
    /// Le plug-in de la vente (écran OVentes), à côté de celui de la vente NF525 (PluginParametrageDev) : sous le menu
    /// Ventes, « Vendre » ouvre la journée du jour de la caisse (AutoVente, qui la crée par ModifVente si elle manque)
    /// et « Liste des ventes » les journées de vente (ListeVentes) ; les deux demandent les droits de la liste des ventes.
    /// Les deux écrans de vente lancent, quand un code saisi n'est rien, la reconnaissance des cartes pré-payées
    /// (GestionVteBis.Cartepaiement.PluginCodeCarteInterne, comportement LectureCodeBarres.PluginLectureCode).
    /// </summary>
    public class PluginVentes : Plugin
    {
        /// <summary>
        /// Déclare les options de la vente au poste (ParamsOptionVente : « ParamsVente » + membre, les arrondis sous
        /// « ParamsArrondi » + Remise/Solde), chacune avec la valeur par défaut que son membre lit : les réglages du poste les donnent.
        /// </summary>
        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            Params.AddCategory(new ParamCategory("System", "ParamsVente", LoadPack.Translate("Options de la vente"), ""));
            ParamsOptionVente Defauts = new ParamsOptionVente(new ParamsValues(new ParamsSet()));
            foreach (PropertyInfo p in typeof(ParamsOptionVente).GetProperties())
            {
                System.Type t = p.PropertyType;
                ParamType Type = t == typeof(bool) ? ParamType.Bool : t == typeof(decimal) ? ParamType.Decimal : t == typeof(int) ? ParamType.Integer : t == typeof(string) ? ParamType.Text : ParamType.Arrondi;
                Params.AddParam(new Param("ParamsVente", Type == ParamType.Arrondi ? "ParamsArrondi" + p.Name.Substring("Arrondi".Length) : "ParamsVente" + p.Name,
                    LoadPack.Translate(p.Name), Type, p.GetValue(Defauts), ParamLocation.Poste));
            }
        }

        protected override string GetName()
        {
            return "Ventes";
        }

        protected override PluginEntry[] GetEntries()
        {
            string rootMenu = LoadPack.Translate("&Ventes") + '|';
            return new PluginEntry[]
            {
                new VFormPluginEntry("", rootMenu + LoadPack.Translate("&Vendre"),
                                    "ventes", typeof(AutoVente), new CSTRights[] {CSTRights.BrowseVente.Edit, CSTRights.BrowseVente.Lecture}),
                new VFormPluginEntry("", rootMenu + LoadPack.Translate("&Liste des ventes"),
                                    "listeventes", typeof(ListeVentes), new CSTRights[] {CSTRights.BrowseVente.Edit, CSTRights.BrowseVente.Lecture}),
                new LectureCodeBarres.PluginLectureCode(typeof(GestionVteBis.Cartepaiement.PluginCodeCarteInterne)),
            };
        }
    }
}

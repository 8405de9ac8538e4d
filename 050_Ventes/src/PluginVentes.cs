using IOLicence;
using LoadResources;
using PlugIns;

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

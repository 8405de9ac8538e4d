/*
 * Describes the Referencier plugin to its host: a constant priority, a name, and the menu entries
 * that open its forms. GetEntries builds each entry from four things: a pipe-separated menu path
 * whose segments are translated, an optional key, the form type to open, and the rights that entry
 * requires. The first four entries put the user's category names in their labels, and they
 * subscribe to ReloadTitle so that the matching ReloadTitleCat method can rebuild the label from
 * the current settings. SetParamsList and ApplyParams add nothing of their own and only call into
 * Plugin.
 */
using LoadResources;
using PlugIns;
using Referencier.Parametrages;
using Referencier.Importateur;
using Referencier.TableRef;
using Referencier.EDI;
using Parametre;
using TemplateObjet.ParamsControl;
using System.Windows.Forms;
using AvForm;
using IOLicence;


namespace Referencier
{
    public class PluginParametrage : Plugin
    {
        /// <summary>
        /// Declares no parameters of its own; the list is handed to the base class unchanged.
        /// </summary>
        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
        }

        /// <summary>
        /// No plugin-specific values are read here; only the base implementation receives them.
        /// </summary>
        public override void ApplyParams(IParamsValues ParamsValues)
        {
            base.ApplyParams(ParamsValues);
        }

        /// <summary>
        /// Constant priority reported to the Plugin base class; it does not vary with user or
        /// licence.
        /// </summary>
        protected override int GetPriority()
        {
            return 10000;
        }

        /// <summary>
        /// Fixed plugin name, not passed through LoadPack.Translate, unlike every menu label below.
        /// </summary>
        protected override string GetName()
        {
            return "Referencier";
        }

        protected override PluginEntry[] GetEntries()
        {
            // Each menu path is a chain of translated segments ending in "|". Every mapping entry
            // adds the LesMappages segment, so it sits one level deeper than the last three
            // entries. With untranslated texts, a mapping path reads "&Base de
            // travail|&Référencier et importation|&Gestion des mappages de référence et
            // importation|" followed by the entry's own label.
            string LesCategories = LoadPack.Translate("&Base de travail") + "|" + LoadPack.Translate("&Référencier et importation") + "|";
            string LesMappages = LoadPack.Translate("&Gestion des mappages de référence et importation") + "|";
            // Order matters: indices 0 to 3 must stay the four Categorie entries, because the
            // ReloadTitle handlers below are attached by position. In the four labels that share
            // one pattern, the ampersand moves to a different letter, so siblings in the same
            // submenu get distinct marked letters. The Niveau entries repeat that pattern. The
            // last three entries pass "Referencier" as the key, and the importation and EDI
            // entries require only Rights_Create.
            PluginEntry[] entries = new PluginEntry[] 
            { 
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("&Mappage {0}", CurrentUser.Params.Comportement.Categorie1), "", typeof(RefCategorie1), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("M&appage {0}", CurrentUser.Params.Comportement.Categorie2), "", typeof(RefCategorie2), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("Ma&ppage {0}", CurrentUser.Params.Comportement.Categorie3), "", typeof(RefCategorie3), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("Mappa&ge {0}", CurrentUser.Params.Comportement.Categorie4), "", typeof(RefCategorie4), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("&Mappage {0}", CurrentUser.Params.Comportement.Niveau1), "", typeof(RefNiveau1), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("M&appage {0}", CurrentUser.Params.Comportement.Niveau2), "", typeof(RefNiveau2), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("Ma&ppage {0}", CurrentUser.Params.Comportement.Niveau3), "", typeof(RefNiveau3), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.StringFormat("Mappa&ge {0}", CurrentUser.Params.Comportement.Niveau4), "", typeof(RefNiveau4), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.Translate("Mappage &collection"), "", typeof(RefCollection), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.Translate("Mappage maga&sin"), "", typeof(RefMagasin), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.Translate("Mappage ma&rque"), "", typeof(RefMarque), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.Translate("Mappage sous-&famille"), "", typeof(RefRFS), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LesMappages + LoadPack.Translate("Mappage sai&son"), "", typeof(RefSaison), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LoadPack.Translate("&Paramétrage des référenciers et importation"), "Referencier", typeof(ListeReferencier), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify, CSTRights.Rights_Erase }),
                new VFormPluginEntry("", LesCategories + LoadPack.Translate("&Importation de référenciers et importation"), "Referencier", typeof(InterfaceImportation), new CSTRights[] { CSTRights.Rights_Create }),
                new VFormPluginEntry("", LesCategories + LoadPack.Translate("&Analyseur EDI"), "Referencier", typeof(ParametrageEDI), new CSTRights[] { CSTRights.Rights_Create })
            };
            // Only the Categorie entries get a title handler. Nothing in this class rebuilds the
            // titles of the Niveau, collection, store, brand, sub-family or season entries, which
            // keep the text computed above.
            entries[0].ReloadTitle += new PluginEntryAskNameDelegate(ReloadTitleCat1);
            entries[1].ReloadTitle += new PluginEntryAskNameDelegate(ReloadTitleCat2);
            entries[2].ReloadTitle += new PluginEntryAskNameDelegate(ReloadTitleCat3);
            entries[3].ReloadTitle += new PluginEntryAskNameDelegate(ReloadTitleCat4);

            return entries;

        }

        /// <summary>
        /// Returns only the last segment of the label, without the category path, and reads
        /// Categorie1 at call time. The format string must match entry 0 so that the marked letter
        /// stays the same after a reload. Source is not used.
        /// </summary>
        private void ReloadTitleCat1(PluginEntry Source, out string Title)
        {
            Title = LoadPack.StringFormat("&Mappage {0}", CurrentUser.Params.Comportement.Categorie1);
        }

        /// <summary>
        /// Same as ReloadTitleCat1, for entry 1 and Categorie2.
        /// </summary>
        private void ReloadTitleCat2(PluginEntry Source, out string Title)
        {
            Title = LoadPack.StringFormat("M&appage {0}", CurrentUser.Params.Comportement.Categorie2);
        }

        /// <summary>
        /// Same as ReloadTitleCat1, for entry 2 and Categorie3.
        /// </summary>
        private void ReloadTitleCat3(PluginEntry Source, out string Title)
        {
            Title = LoadPack.StringFormat("Ma&ppage {0}", CurrentUser.Params.Comportement.Categorie3);
        }

        /// <summary>
        /// Same as ReloadTitleCat1, for entry 3 and Categorie4.
        /// </summary>
        private void ReloadTitleCat4(PluginEntry Source, out string Title)
        {
            Title = LoadPack.StringFormat("Mappa&ge {0}", CurrentUser.Params.Comportement.Categorie4);
        }
    }
}

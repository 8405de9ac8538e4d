/*
 * Declares this station's peripheral settings under one "Peripheriques" category in the "System"
 * section. When parameters are applied, it passes the stored values to ParamIDirect.ChargePorts,
 * which rebuilds the ticket, band, cheque, drawer, display and terminal ports and restarts the
 * customer display. SetParamsList and ChargePorts use the same ParamIDirect key constants, so a
 * key renamed on one side stops reaching the other. Every setting declared here is stored per
 * station (ParamLocation.Poste).
 */
using LoadResources;
using PlugIns;
using TemplateObjet.ParamsControl;

namespace ImpressionDirect
{
    /// <summary>
    /// Les périphériques du poste : déclare les réglages de ses ports (ticket, bande caisse, chèque, tiroir, afficheur
    /// client) et de son TPE, et les pose quand le programme applique les paramètres (ParamIDirect.ChargePorts).
    /// </summary>
    public class PluginImpressionDirect : Plugin
    {
        /// <summary>
        /// The base settings are declared first, and the category is added before its params
        /// because they name it as "Peripheriques". Port settings default to an empty string, which
        /// LitPort turns into an unconfigured TOptionPort. The terminal defaults to inactive, with
        /// currency code "978".
        /// </summary>
        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            Params.AddCategory(new ParamCategory("System", "Peripheriques", LoadPack.Translate("Périphériques du poste"), ""));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.ClePortTicket, 1, LoadPack.Translate("Imprimante ticket"), ParamType.TypePort, "", ParamLocation.Poste));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.ClePortBand, 2, LoadPack.Translate("Bande caisse"), ParamType.TypePort, "", ParamLocation.Poste));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.ClePortCheque, 3, LoadPack.Translate("Imprimante chèque"), ParamType.TypePort, "", ParamLocation.Poste));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.ClePortTiroir, 4, LoadPack.Translate("Tiroir-caisse"), ParamType.TypePortTiroir, "", ParamLocation.Poste));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.ClePortAfficheur, 5, LoadPack.Translate("Afficheur client"), ParamType.Afficheur, "", ParamLocation.Poste));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.CleTpePort, 6, LoadPack.Translate("Terminal de paiement"), ParamType.TypePort, "", ParamLocation.Poste));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.CleTpeActif, 7, LoadPack.Translate("Paiements par carte sur le terminal"), ParamType.Bool, false, ParamLocation.Poste));
            Params.AddParam(new Param("Peripheriques", ParamIDirect.CleTpeCodeMonnaie, 8, LoadPack.Translate("Monnaie du terminal (code ISO 4217)"), ParamType.String, "978", ParamLocation.Poste));
        }

        /// <summary>
        /// Base settings are applied before the ports. ChargePorts runs on every apply, so the
        /// customer display is stopped each time and restarted only if its port is configured.
        /// </summary>
        public override void ApplyParams(IParamsValues ParamsValues)
        {
            base.ApplyParams(ParamsValues);
            ParamIDirect.ChargePorts(ParamsValues);
        }

        protected override string GetName()
        {
            // A fixed, untranslated name.
            return "ImpressionDirect";
        }

        protected override PluginEntry[] GetEntries()
        {
            // Des réglages seulement, aucune entrée de menu.
            return new PluginEntry[0];
        }
    }
}

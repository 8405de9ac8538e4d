/*
 * Lists the EDI export kinds, each with a French display label in its Description attribute.
 */
using System.ComponentModel;

namespace mellaNia.ExportationEDI {
    /// <summary>
    /// Members have no explicit values, so they number 0 to 6 in declaration order, and inserting
    /// or reordering members changes their numbers.
    /// </summary>
    public enum TypeExportEdit {
        [Description("Inventaire (Invrpt)")]
        Invrpt_35,
        [Description("Vente (Slsrpt)")]
        Slsrpt,
        [Description("Inventaire stock (Invrpt)")]
        Invrpt_35_Stock,
        [Description("Vente VF Europe (Slsrpt)")]
        SlsrptVFEurope,
        [Description("Inventaire VF Europe (Invrpt)")]
        Invrpt_35VFEurope,
        [Description("Commande (Orders)")]
        Commande,
        [Description("Facture (Invoic)")]
        Facture,
    }
}

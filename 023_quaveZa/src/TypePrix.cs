/*
 * Lists the price kinds used by the program, each tagged with a French Description attribute
 * giving its label text.
 */
using System.ComponentModel;

namespace quaveZa
{
    public enum TypePrix
    {
        [Description("Prix d'achat")]
        PAHC, 
        [Description("Prix de vente")]
        PV,
        [Description("Prix de revient")]
        PR,
        [Description("Prix d'achat moyen pondéré")]
        PAMP,
        [Description("Multiplicateur entre PA et PV")]
        Multiplicateur,
        [Description("Prix de vente soldée")]
        PVS
        
    }
}

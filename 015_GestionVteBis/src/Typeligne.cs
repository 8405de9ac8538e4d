/*
 * Row kinds with display labels: expected receipt date, order, stock, sale.
 */
#region Utilisations
using System.ComponentModel;
#endregion Utilisations

namespace GestionVteBis
{
    /// <summary>
    /// Date comes first, so it is the default value.
    /// </summary>
    public enum Typeligne { [Description( "Date prévisionnelle de réception" )] Date, [Description( "Commande" )] Cde, [Description( "Stock" )] Stock, [Description( "Vente" )] Vente };

}

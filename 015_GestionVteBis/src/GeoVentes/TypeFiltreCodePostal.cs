/*
 * Postal-code grouping choices, each with a display label.
 */
using System.ComponentModel;

namespace GestionVteBis.GeoVentes
{
    /// <summary>
    /// Aucun comes first, so it is the default value.
    /// </summary>
    public enum TypeFiltreCodePostal { [Description( "Aucun regroupement" )] Aucun, [Description( "Département" )] Departement, [Description( "Region" )] Region, [Description( "Code Postal" )] CodePostal };
}

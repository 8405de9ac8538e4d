/*
 * Enumerations for parameter settings: field separator choices, EDI message types accepted for
 * import, and the value kinds a parameter can take. Description attributes carry French display
 * labels that System.ComponentModel can read.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace mellaNia.Common {
    public enum TSeparateur {
        [Description("Aucun")]
        Aucun = 0,
        [Description("Virgule")]
        Virgule = 1,
        [Description("Point virgule")]
        PointVirgule = 2,
        [Description("Tabulation")]
        Tabulation = 3,
        [Description("Espace")]
        Espace = 4,
        [Description("Tube")]
        Tube = 5,
        /// <summary>Autres noms des appelants : point-virgule (Point, AvCSV), virgule entre guillemets (QVirg).</summary>
        Point = PointVirgule,
        AvCSV = PointVirgule,
        QVirg = Virgule,
    }

    public enum TypeEDIImport {
        [Description("PRICAT")]
        PRICAT = 0,
        [Description("ORDERS")]
        ORDERS = 1,
        [Description("ORDRSP")]
        ORDRSP = 2,
        [Description("DESADV")]
        DESADV = 3,
    }

    /// <summary>
    /// Explicit numbers keep each kind's value fixed if members are moved.
    /// </summary>
    public enum TypeParam {
        Aucun = 0,
        Boolean = 1,
        Entier = 2,
        Bouton = 3,
        Separateur = 4,
        String = 5,
        Encoding = 6,
        Date = 7,
        NormeEDI = 8,
        ChequeCad = 9,
        Bon = 10,
    }
}

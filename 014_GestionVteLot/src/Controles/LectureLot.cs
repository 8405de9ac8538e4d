using System;
using System.Data;
using RepGestionSQL;
using TemplateObjet;

namespace GestionVte.Lot
{
    /// <summary>
    /// Lecture en base du poste (LienSGBDM.SGBDM.ListeConnexions) d'une requête dont les valeurs passent en
    /// paramètres (@p0, @p1...) : Ligne est appelée pour chaque ligne lue.
    /// </summary>
    internal static class LectureLot
    {
        public static void Lire(ProgressTraitment Source, string Sql, Action<IDataRecord> Ligne, params object[] Valeurs)
        {
            SQLDirectReader.Lire(LienSGBDM.SGBDM.ListeConnexions, Source, Sql, Ligne, Valeurs);
        }

        /// <summary>Texte d'une colonne ("" pour NULL).</summary>
        public static string Texte(IDataRecord d, int i)
        {
            return d.IsDBNull(i) ? "" : Convert.ToString(d.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        }

        public static decimal Nombre(IDataRecord d, int i)
        {
            return d.IsDBNull(i) ? 0m : Convert.ToDecimal(d.GetValue(i));
        }
    }
}

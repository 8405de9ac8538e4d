using System;
using GestionBase.ClassWrite;
using RepGestionSQL;

namespace Ventes
{
    /// <summary>Bons du client encore utilisables à la date de vente (panneau d'informations de l'écran de vente).</summary>
    public class OBons : TBons
    {
        /// <summary>
        /// Bons du membre dans la monnaie de la journée, non retournés et valables à DateVte (une date
        /// de validité vide ou au minimum ne limite pas le bon).
        /// </summary>
        public static OBons CreateToMembre(string No_Membre, DateTime DateVte, string No_Monnaies, SQLDirectReader Source)
        {
            OBons Bons = new OBons();
            Bons.Traitment = Source;
            Bons.Read(string.Format("bon.no_membre = '{0}' AND bon.no_monnaies = '{1}' AND COALESCE(bon.n_retour, 0) = 0" +
                " AND (bon.date_validite IS NULL OR bon.date_validite < '0002-01-01' OR bon.date_validite >= '{2:yyyy-MM-dd}')",
                (No_Membre ?? "").Replace("'", "''"), (No_Monnaies ?? "").Replace("'", "''"), DateVte));
            return Bons;
        }
    }
}

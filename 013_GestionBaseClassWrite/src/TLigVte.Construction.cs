using System;
using System.Reflection;

namespace GestionBase.ClassWrite {
    /// <summary>
    /// Construction d'une ligne de vente : son entête (date, magasin, caisse) et ses options de mise à jour.
    /// </summary>
    public partial class TLigVte {
        /// <summary>
        /// Bits de ligvte.flag.
        /// </summary>
        [Flags]
        public enum Flag {
            /// <summary>Débit mis en attente (à clôturer).</summary>
            DebitEnAttente = 1,
            /// <summary>Débit annulé.</summary>
            Annulation = 2,
            /// <summary>Vente faite sur internet.</summary>
            VenteInternet = 4
        }

        public TLigVte(TInfoEntete InfoEntete, TOptionMaj OptionMaj) {
            _InfoEntete = InfoEntete;
            _OptionMaj = OptionMaj;
        }

        /// <summary>
        /// Ligne de vente connue par un résumé de débit (champs publics No_LigVte, Date_Vte, No_Magasin, Caisse,
        /// Code_Magasin) : rien n'est lu, la ligne garde sa clé pour être réécrite.
        /// </summary>
        public static TLigVte CreateToLigVte(object InfoDebit) {
            Func<string, object> Champ = Nom => {
                FieldInfo f = InfoDebit.GetType().GetField(Nom, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return f == null ? null : f.GetValue(InfoDebit);
            };
            var LigVte = new TLigVte(
                new TInfoEntete((DateTime)(Champ("Date_Vte") ?? DateTime.MinValue), (string)Champ("No_Magasin") ?? "%nil%", Convert.ToInt32(Champ("Caisse") ?? -1), Convert.ToInt32(Champ("Code_Magasin") ?? -1), ""),
                new TOptionMaj(false, false, false, DateTime.MinValue, 2));
            LigVte._I_No_LigVte = (string)Champ("No_LigVte") ?? "";
            return LigVte;
        }
    }
}

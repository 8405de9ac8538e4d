using System;
using System.Globalization;

namespace mellaNia.Common
{
    /// <summary>
    /// Un champ de la ligne lue (Actif : placé dans la disposition du référencier ; Champ : sa valeur) ou un
    /// réglage d'importation (Actif : donné ; String : son texte ; Donnee : sa valeur typée selon TagTParam).
    /// </summary>
    public class InfoChamp
    {
        public readonly bool Actif;
        public readonly string Champ;
        public readonly object Donnee;

        public InfoChamp(bool Actif, string Champ, object Donnee = null)
        {
            this.Actif = Actif;
            this.Champ = Champ ?? "";
            this.Donnee = Donnee ?? this.Champ;
        }

        public string String
        {
            get { return Champ; }
        }

        /// <summary>Le texte lu comme TBool (True/False, 1/0, sans la casse) ; Désactivé s'il ne se lit pas.</summary>
        public TBool TBool
        {
            get { TBool B; return Enum.TryParse(Champ, true, out B) && B == TBool.True ? TBool.True : TBool.False; }
        }

        /// <summary>Entier lu (signe admis) ; 0 pour un champ vide.</summary>
        public int ChampInt
        {
            get { return Champ == "" ? 0 : int.Parse(Champ, NumberStyles.Integer, CultureInfo.InvariantCulture); }
        }

        /// <summary>Nombre lu, virgule ou point décimal ; 0 pour un champ vide.</summary>
        public decimal ChampNumeric
        {
            get { return Champ == "" ? 0 : decimal.Parse(Champ.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture); }
        }
    }
}

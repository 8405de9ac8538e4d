using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace mellaNia.Common
{
    /// <summary>
    /// Options d'importation d'un référencier (OptionImportion), lues de param_referencier.params, une par ligne
    /// « Nom=valeur » (nom du membre de OptionImportion). Une option absente prend sa valeur par défaut.
    /// Les mêmes lignes donnent la disposition des fichiers, « Type.Champ=place » (TImp, ChampDImportation), voir Position.
    /// </summary>
    public class OptionImp
    {
        private readonly Dictionary<OptionImportion, string> _Valeurs = new Dictionary<OptionImportion, string>();
        private readonly Dictionary<string, string> _Places = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public OptionImp(string Params)
        {
            foreach (string Ligne in (Params ?? "").Split('\n'))
            {
                int i = Ligne.IndexOf('=');
                OptionImportion Option;
                if (i > 0 && Enum.TryParse(Ligne.Substring(0, i).Trim(), out Option))
                    _Valeurs[Option] = Ligne.Substring(i + 1).Trim();
                else if (i > 0)
                    _Places[Ligne.Substring(0, i).Trim()] = Ligne.Substring(i + 1).Trim();
            }
        }

        /// <summary>Options du référencier No_Param_Referencier (vides s'il n'existe pas).</summary>
        public static OptionImp Charger(IDbConnection Connexion, string No_Param_Referencier)
        {
            long No;
            if (!long.TryParse(No_Param_Referencier, out No))
                return new OptionImp("");
            using (IDbCommand Commande = Connexion.CreateCommand())
            {
                Commande.CommandText = "SELECT params FROM param_referencier WHERE no_param_referencier = @no";
                IDbDataParameter P = Commande.CreateParameter();
                P.ParameterName = "no";
                P.Value = No;
                Commande.Parameters.Add(P);
                return new OptionImp(Convert.ToString(Commande.ExecuteScalar()));
            }
        }

        public string this[OptionImportion Option]
        {
            get { string V; return _Valeurs.TryGetValue(Option, out V) ? V : ""; }
        }

        /// <summary>
        /// Place du champ dans les lignes des fichiers du type : « Vente.Qte=3 », 3e champ de la ligne coupée au
        /// séparateur ; « Vente.Qte=12,5 », 5 caractères depuis le 12e (fichier à largeur fixe). "" : champ non lu.
        /// </summary>
        public string Position(TImp Type, ChampDImportation Champ)
        {
            string P; return _Places.TryGetValue(Type + "." + Champ, out P) ? P : "";
        }

        /// <summary>Séparateur des champs (point-virgule par défaut).</summary>
        public TSeparateur Separateur
        {
            get { TSeparateur S; return Enum.TryParse(this[OptionImportion.Separateur], out S) ? S : TSeparateur.PointVirgule; }
        }

        /// <summary>Lignes d'en-tête à ignorer (une par défaut).</summary>
        public int SautLigne
        {
            get { int N; return int.TryParse(this[OptionImportion.SautLigne], out N) ? N : 1; }
        }

        /// <summary>Prix en centièmes (vrai par défaut).</summary>
        public bool TypeDePrix
        {
            get { bool B; return !bool.TryParse(this[OptionImportion.TypeDePrix], out B) || B; }
        }

        /// <summary>Codage du fichier (UTF8 par défaut), nommé comme les codages statiques de System.Text.Encoding.</summary>
        public Encoding Encoding
        {
            get
            {
                TEncoding E;
                if (!Enum.TryParse(this[OptionImportion.Encoding], out E)) E = TEncoding.UTF8;
                return (Encoding)typeof(Encoding).GetProperty(E.ToString()).GetValue(null, null);
            }
        }
    }
}

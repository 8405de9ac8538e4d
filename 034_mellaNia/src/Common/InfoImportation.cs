using System;
using System.Collections.Generic;
using System.Reflection;

namespace mellaNia.Common
{
    /// <summary>
    /// Les champs de la ligne en cours d'un fichier d'importation, placés selon la disposition du référencier pour le
    /// type d'importation (OptionImp.Position), et ses réglages d'importation.
    /// </summary>
    public class InfoImportation
    {
        private readonly OptionImp _OptionImp;
        /// <summary>Place de chaque champ lu : son numéro, ou son premier caractère et sa longueur</summary>
        private readonly Dictionary<ChampDImportation, int[]> _Places = new Dictionary<ChampDImportation, int[]>();
        private readonly Dictionary<ChampDImportation, InfoChamp> _Champs = new Dictionary<ChampDImportation, InfoChamp>();
        private readonly Dictionary<OptionImportion, InfoChamp> _Options = new Dictionary<OptionImportion, InfoChamp>();

        public InfoImportation(OptionImp OptionImp, TImp Type)
        {
            _OptionImp = OptionImp;
            foreach (ChampDImportation Champ in Enum.GetValues(typeof(ChampDImportation)))
                if (OptionImp.Position(Type, Champ) != "")
                    _Places[Champ] = Array.ConvertAll(OptionImp.Position(Type, Champ).Split(','), int.Parse);
        }

        /// <summary>
        /// Lit la ligne : chaque champ placé prend sa valeur (sans les blancs autour), vide si la ligne est trop courte.
        /// </summary>
        public void Lire(string Ligne)
        {
            List<string> Colonnes = EDI.LecteurFile.AvSplit(Ligne, _OptionImp.Separateur);
            _Champs.Clear();
            foreach (KeyValuePair<ChampDImportation, int[]> Place in _Places)
            {
                int Debut = Place.Value[0] - 1;
                string Valeur = Place.Value.Length > 1
                    ? (Debut < Ligne.Length ? Ligne.Substring(Debut, Math.Min(Place.Value[1], Ligne.Length - Debut)) : "")
                    : (Debut < Colonnes.Count ? Colonnes[Debut] : "");
                _Champs[Place.Key] = new InfoChamp(true, Valeur.Trim());
            }
        }

        /// <summary>Le champ de la ligne en cours ; un champ non placé est inactif et vide.</summary>
        public InfoChamp this[ChampDImportation Champ]
        {
            get { InfoChamp C; return _Champs.TryGetValue(Champ, out C) ? C : new InfoChamp(false, ""); }
        }

        /// <summary>
        /// Le réglage : Donnee est un TBool pour un réglage Boolean, un TDate pour un réglage Date, sinon le texte.
        /// </summary>
        public InfoChamp this[OptionImportion Option]
        {
            get
            {
                InfoChamp C;
                if (_Options.TryGetValue(Option, out C))
                    return C;
                // Les prix en centièmes sont le défaut de OptionImp, comme pour l'importation des modèles.
                string Texte = Option == OptionImportion.TypeDePrix ? _OptionImp.TypeDePrix.ToString() : _OptionImp[Option];
                TagTParamAttribute Tag = typeof(OptionImportion).GetField(Option.ToString()).GetCustomAttribute<TagTParamAttribute>();
                C = new InfoChamp(Texte != "", Texte);
                TDate Date;
                if (Tag != null && Tag.TypeParam == TypeParam.Boolean)
                    C = new InfoChamp(C.Actif, Texte, C.TBool);
                else if (Tag != null && Tag.TypeParam == TypeParam.Date)
                    C = new InfoChamp(C.Actif, Texte, Enum.TryParse(Texte, true, out Date) ? Date : TDate.Standard);
                return _Options[Option] = C;
            }
        }
    }
}

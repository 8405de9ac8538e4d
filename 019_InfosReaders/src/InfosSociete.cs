/*
 * Reads a company row together with its country from one query. GetSqlFields emits the company
 * columns followed by the country columns, and CreateFromDataReader reads both from the current
 * row. An optional InfosReaderAntiDoubleInstance lets companies share country objects. Equality
 * and hash use only the company number, so two rows of the same company compare equal even if
 * their other columns differ.
 */
using System.Data;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace InfosReaders
{
    /// <summary>
    /// Société (table societe) avec son pays ; égale à une autre société de même numéro.
    /// </summary>
    public class InfosSociete : IInfosReader
    {
        private string _NoSociete = "";
        private string _Libelle = "";
        private string _Adresse1 = "";
        private string _Adresse2 = "";
        private string _Adresse3 = "";
        private string _CP = "";
        private string _Ville = "";
        private string _Tel = "";
        private string _EMail = "";
        private string _Siret = "";
        private string _CodeNaf = "";
        private string _OrdreCheque = "";
        /// <summary>
        /// Starts as an empty country so Pays is never null, for Empty as well.
        /// </summary>
        private InfosPays _Pays = InfosPays.Empty;

        public string NoSociete { get { return _NoSociete; } }
        public string Libelle { get { return _Libelle; } }
        public string Adresse1 { get { return _Adresse1; } }
        public string Adresse2 { get { return _Adresse2; } }
        public string Adresse3 { get { return _Adresse3; } }
        public string CodePostal { get { return _CP; } }
        public string Ville { get { return _Ville; } }
        public string Telephone { get { return _Tel; } }
        public string Email { get { return _EMail; } }
        public string Siret { get { return _Siret; } }
        public string CodeNaf { get { return _CodeNaf; } }
        public string OrdreCheque { get { return _OrdreCheque; } }
        public InfosPays Pays { get { return _Pays; } }

        public static InfosSociete Empty { get { return new InfosSociete(); } }

        private InfosSociete() { }

        /// <summary>
        /// Colonnes de la société puis de son pays (pays_alias), sans virgule finale.
        /// </summary>
        public static string GetSqlFields(string societe_alias, string pays_alias)
        {
            // The company list ends with a comma and a space so the country columns follow
            // directly. With aliases s and p the text ends in s.ordrecheque AS s_ordrecheque,
            // p.no_pays AS p_no_pays, followed by the rest of the country fields.
            return string.Format(
                "{0}.no_societe AS {0}_no_societe, {0}.nom AS {0}_nom, {0}.adresse1 AS {0}_adresse1, {0}.adresse2 AS {0}_adresse2, " +
                "{0}.adresse3 AS {0}_adresse3, {0}.code_postal AS {0}_code_postal, {0}.ville AS {0}_ville, {0}.tel1 AS {0}_tel1, " +
                "{0}.mail1 AS {0}_mail1, {0}.siret AS {0}_siret, {0}.code_naf AS {0}_code_naf, {0}.ordrecheque AS {0}_ordrecheque, ", societe_alias)
                + InfosPays.GetSqlFields(pays_alias);
        }

        /// <summary>
        /// La société de la ligne courante ; Empty sans société. Son pays passe par antiDoubleInstances s'il est donné.
        /// </summary>
        public static InfosSociete CreateFromDataReader(string societe_alias, string pays_alias, IDataReader DataReader, InfosReaderAntiDoubleInstance antiDoubleInstances)
        {
            string No = DataReader.GetString(DataReader.GetOrdinal(societe_alias + "_no_societe"));
            // Without a company number the country is not read at all, and Empty keeps an empty
            // country.
            if (No == null) return Empty;
            // Lire builds the aliased name and turns a null into the empty string; for alias s,
            // Lire("tel1") reads column s_tel1.
            System.Func<string, string> Lire = c => DataReader.GetString(DataReader.GetOrdinal(societe_alias + "_" + c)) ?? "";
            var Societe = new InfosSociete
            {
                _NoSociete = No, _Libelle = Lire("nom"), _Adresse1 = Lire("adresse1"), _Adresse2 = Lire("adresse2"), _Adresse3 = Lire("adresse3"),
                _CP = Lire("code_postal"), _Ville = Lire("ville"), _Tel = Lire("tel1"), _EMail = Lire("mail1"), _Siret = Lire("siret"),
                _CodeNaf = Lire("code_naf"), _OrdreCheque = Lire("ordrecheque"),
                _Pays = InfosPays.CreateFromDataReader(pays_alias, DataReader)
            };
            // MakeUnique returns the first equal country already seen (same number), so the
            // companies of one country end up sharing one InfosPays. Without the helper, each
            // company keeps its own copy.
            if (antiDoubleInstances != null) Societe._Pays = antiDoubleInstances.MakeUnique(Societe._Pays);
            return Societe;
        }

        public string ToString(IParamsValues UserParam)
        {
            return FormatString.Style(_Libelle);
        }

        public override bool Equals(object obj)
        {
            var Autre = obj as InfosSociete;
            return Autre != null && Autre._NoSociete == _NoSociete;
        }

        public override int GetHashCode()
        {
            return _NoSociete.GetHashCode();
        }
    }
}

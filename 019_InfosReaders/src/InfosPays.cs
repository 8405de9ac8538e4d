using System.Data;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace InfosReaders
{
    /// <summary>
    /// Pays (table pays), lu avec la fiche qui le porte ; égal à un autre pays de même numéro.
    /// </summary>
    public class InfosPays : IInfosReader
    {
        private string _NoPays = "";
        private string _Libelle = "";
        private string _Province = "";
        private string _CodeIso = "";

        public string NoPays { get { return _NoPays; } }
        public string Libelle { get { return _Libelle; } }
        public string Province { get { return _Province; } }
        public string CodeIso { get { return _CodeIso; } }

        /// <summary>
        /// Une nouvelle fiche vide à chaque appel.
        /// </summary>
        public static InfosPays Empty { get { return new InfosPays(); } }

        private InfosPays() { }

        /// <summary>
        /// Colonnes du pays nommées alias_colonne, sans virgule finale.
        /// </summary>
        public static string GetSqlFields(string pays_alias)
        {
            return string.Format("{0}.no_pays AS {0}_no_pays, {0}.pays AS {0}_pays, {0}.province AS {0}_province, {0}.codeiso AS {0}_codeiso", pays_alias);
        }

        /// <summary>
        /// Le pays de la ligne courante ; Empty sans pays (jointure absente).
        /// </summary>
        public static InfosPays CreateFromDataReader(string pays_alias, IDataReader DataReader)
        {
            string No = DataReader.GetString(DataReader.GetOrdinal(pays_alias + "_no_pays"));
            if (No == null) return Empty;
            return new InfosPays
            {
                _NoPays = No,
                _Libelle = DataReader.GetString(DataReader.GetOrdinal(pays_alias + "_pays")) ?? "",
                _Province = DataReader.GetString(DataReader.GetOrdinal(pays_alias + "_province")) ?? "",
                _CodeIso = DataReader.GetString(DataReader.GetOrdinal(pays_alias + "_codeiso")) ?? ""
            };
        }

        public string ToString(IParamsValues UserParam)
        {
            return FormatString.Style(_Libelle);
        }

        public override bool Equals(object obj)
        {
            var Autre = obj as InfosPays;
            return Autre != null && Autre._NoPays == _NoPays;
        }

        public override int GetHashCode()
        {
            return _NoPays.GetHashCode();
        }
    }
}

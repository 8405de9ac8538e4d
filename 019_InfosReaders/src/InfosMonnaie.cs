/*
 * Maps one currency row to an immutable object. GetSqlFields names the columns under an alias, and
 * CreateFromDataReader reads them back from the current row under that same alias. Equals and
 * GetHashCode compare only the number, so currencies read on different rows merge in
 * InfosReaderAntiDoubleInstance and in the Contains test of InfosMagasins.GetSelectedMonnaies.
 */
using System.Data;
using TemplateObjet.ParamsControl;

namespace InfosReaders
{
    /// <summary>
    /// Monnaie (table monnaies) ; égale à une autre monnaie de même numéro.
    /// </summary>
    public class InfosMonnaie : IInfosReader
    {
        private string _NoMonnaie = "";
        private string _Libelle = "";
        private string _Symbole = "";
        private string _CodeInt = "";

        public string NoMonnaie { get { return _NoMonnaie; } }
        public string Libelle { get { return _Libelle; } }
        /// <summary>
        /// Nom and Libelle return the same value, the column read as nom.
        /// </summary>
        public string Nom { get { return _Libelle; } }
        public string Symbole { get { return _Symbole; } }
        public string CodeInt { get { return _CodeInt; } }

        public static InfosMonnaie Empty { get { return new InfosMonnaie(); } }

        private InfosMonnaie() { }

        public static string GetSqlFields(string monnaies_alias)
        {
            // With alias m this gives m.no_monnaies AS m_no_monnaies and so on, so
            // CreateFromDataReader must get the same alias to find these names.
            return string.Format("{0}.no_monnaies AS {0}_no_monnaies, {0}.nom AS {0}_nom, {0}.symbole AS {0}_symbole, {0}.code_int AS {0}_code_int", monnaies_alias);
        }

        public static InfosMonnaie CreateFromDataReader(string monnaies_alias, IDataReader DataReader)
        {
            string No = DataReader.GetString(DataReader.GetOrdinal(monnaies_alias + "_no_monnaies"));
            // A null number gives a fresh Empty whose number is the empty string, and
            // GetSelectedMonnaies skips such currencies.
            if (No == null) return Empty;
            return new InfosMonnaie
            {
                _NoMonnaie = No,
                _Libelle = DataReader.GetString(DataReader.GetOrdinal(monnaies_alias + "_nom")) ?? "",
                _Symbole = DataReader.GetString(DataReader.GetOrdinal(monnaies_alias + "_symbole")) ?? "",
                _CodeInt = DataReader.GetString(DataReader.GetOrdinal(monnaies_alias + "_code_int")) ?? ""
            };
        }

        public string ToString(IParamsValues UserParam)
        {
            return _Libelle + " (" + _Symbole + ")";
        }

        public override bool Equals(object obj)
        {
            var Autre = obj as InfosMonnaie;
            return Autre != null && Autre._NoMonnaie == _NoMonnaie;
        }

        public override int GetHashCode()
        {
            return _NoMonnaie.GetHashCode();
        }
    }
}

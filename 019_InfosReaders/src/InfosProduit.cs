/*
 * Reads a product criterion row, its number and label, through aliased columns. GetSqlFields
 * writes them as alias_no_critmod and alias_libelle, and CreateFromDataReader reads those names
 * back, so both calls need the same alias. Equals is not overridden, so two products with the same
 * number stay distinct objects and distinct keys.
 */
using System.Data;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace InfosReaders
{
    /// <summary>
    /// Produit (critère d'un modèle, table critmod) : son numéro et son libellé.
    /// </summary>
    public class InfosProduit : IInfosReader
    {
        private string _NoCritmod = "";
        private string _Libelle = "";

        public string NoCritmod { get { return _NoCritmod; } }
        public string Libelle { get { return _Libelle; } }

        public static InfosProduit Empty { get { return new InfosProduit(); } }

        private InfosProduit() { }

        public static string GetSqlFields(string critmod_alias)
        {
            return string.Format("{0}.no_critmod AS {0}_no_critmod, {0}.libelle AS {0}_libelle", critmod_alias);
        }

        public static InfosProduit CreateFromDataReader(string critmod_alias, IDataReader DataReader)
        {
            string No = DataReader.GetString(DataReader.GetOrdinal(critmod_alias + "_no_critmod"));
            // A null number yields a new empty product, and a null label becomes the empty string.
            if (No == null) return Empty;
            return new InfosProduit
            {
                _NoCritmod = No,
                _Libelle = DataReader.GetString(DataReader.GetOrdinal(critmod_alias + "_libelle")) ?? ""
            };
        }

        public string ToString(IParamsValues UserParam)
        {
            return FormatString.Style(_Libelle);
        }
    }
}

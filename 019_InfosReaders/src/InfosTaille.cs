/*
 * Reads a size row from aliased columns: its number, its label and its integer rank in the grid,
 * with rank 0 when that column is null. CreateFromDataReader expects the names GetSqlFields gives
 * for the same alias. Equals is not overridden, so sizes compare by reference.
 */
using System.Data;
using TemplateObjet.ParamsControl;

namespace InfosReaders
{
    /// <summary>
    /// Taille (table libtaille) : son libellé et son rang dans la grille.
    /// </summary>
    public class InfosTaille : IInfosReader
    {
        private string _NoLibTaille = "";
        private string _Libelle = "";
        private int _Ordre = 0;

        public string NoLibTaille { get { return _NoLibTaille; } }
        public string Libelle { get { return _Libelle; } }
        public int Ordre { get { return _Ordre; } }

        public static InfosTaille Empty { get { return new InfosTaille(); } }

        private InfosTaille() { }

        public static string GetSqlFields(string libtaille_alias)
        {
            return string.Format("{0}.no_libtaille AS {0}_no_libtaille, {0}.libelle AS {0}_libelle, {0}.ordre AS {0}_ordre", libtaille_alias);
        }

        public static InfosTaille CreateFromDataReader(string libtaille_alias, IDataReader DataReader)
        {
            string No = DataReader.GetString(DataReader.GetOrdinal(libtaille_alias + "_no_libtaille"));
            if (No == null) return Empty;
            // Ordre here holds the column position, not the value; it is used twice, once for
            // IsDBNull and once for GetInt32.
            int Ordre = DataReader.GetOrdinal(libtaille_alias + "_ordre");
            return new InfosTaille
            {
                _NoLibTaille = No,
                _Libelle = DataReader.GetString(DataReader.GetOrdinal(libtaille_alias + "_libelle")) ?? "",
                _Ordre = DataReader.IsDBNull(Ordre) ? 0 : DataReader.GetInt32(Ordre)
            };
        }

        /// <summary>
        /// Les tailles se présentent en majuscules (comme ProcedureFormatage.PTaille).
        /// </summary>
        public string ToString(IParamsValues UserParam)
        {
            // A label such as xl shows as XL. ToUpper follows the current culture, and the user
            // parameters are not read.
            return _Libelle.ToUpper();
        }
    }
}

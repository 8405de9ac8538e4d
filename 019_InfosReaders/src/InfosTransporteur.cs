/*
 * Reads a carrier row through aliased columns: number, label and sub-family number. It neither
 * implements IInfosReader nor overrides Equals, so it has no display text. Two carriers with the
 * same number remain distinct objects, which InfosReaderAntiDoubleInstance would not merge.
 */
using System.Data;

namespace InfosReaders
{
    /// <summary>
    /// Transporteur des commandes internet (table si_transporteur) : son libellé et la sous-famille sous
    /// laquelle ses frais de port sont vendus.
    /// </summary>
    public class InfosTransporteur
    {
        private string _NoTransporteur = "";
        private string _Libelle = "";
        private string _NoSousFamille = "";

        public string NoTransporteur { get { return _NoTransporteur; } }
        public string Libelle { get { return _Libelle; } }
        public string NoSousFamille { get { return _NoSousFamille; } }

        public static InfosTransporteur Empty { get { return new InfosTransporteur(); } }

        private InfosTransporteur() { }

        public static string GetSqlFields(string transporteur_alias)
        {
            // Column names take the alias as prefix, for instance t_no_si_transporteur for alias
            // t, as CreateFromDataReader expects.
            return string.Format("{0}.no_si_transporteur AS {0}_no_si_transporteur, {0}.libelle AS {0}_libelle, {0}.no_sous_famille AS {0}_no_sous_famille", transporteur_alias);
        }

        public static InfosTransporteur CreateFromDataReader(string transporteur_alias, IDataReader DataReader)
        {
            string No = DataReader.GetString(DataReader.GetOrdinal(transporteur_alias + "_no_si_transporteur"));
            // A null number returns a new Empty, and a null label or sub-family becomes the empty
            // string.
            if (No == null) return Empty;
            return new InfosTransporteur
            {
                _NoTransporteur = No,
                _Libelle = DataReader.GetString(DataReader.GetOrdinal(transporteur_alias + "_libelle")) ?? "",
                _NoSousFamille = DataReader.GetString(DataReader.GetOrdinal(transporteur_alias + "_no_sous_famille")) ?? ""
            };
        }
    }
}

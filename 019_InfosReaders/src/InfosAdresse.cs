/*
 * Reads postal addresses from the adresses table, each with its country taken from a LEFT JOIN on
 * pays, and turns every row into a read-only InfosAdresse. Each lookup builds one SELECT from
 * GetSqlFields and hands an empty list to a SQLDirectReader as ContextData. It then subscribes
 * loadFromNo_DatasTraitment and runs Execute; the handler fills the list row by row through
 * CreateFromDataReader, and the method returns it as an array. The single-result methods call the
 * array methods and take the first element. Every column is named in the alias_column pattern, so
 * GetSqlFields and CreateFromDataReader must be given the same aliases.
 */
using System;
using RepGestionSQL;
using TemplateObjet;
using System.Collections.Generic;
using System.Data;

namespace InfosReaders
{
    public class InfosAdresse
    {
        private string _NoAdresse = "";

        public string NoAdresse
        {
            get { return _NoAdresse; }
        }
        
        /// <summary>
        /// Builds a new instance on every read, with empty strings, InfosPays.Empty and zero flags,
        /// so two Empty values are never the same reference.
        /// </summary>
        public static InfosAdresse Empty
        {
            get { return new InfosAdresse(); }
        }

        private string _Libelle = "";

        public string Libelle
        {
            get { return _Libelle; }
        }

        private string _Adresse1 = "";

        public string Adresse1
        {
            get { return _Adresse1; }
        }

        private string _Adresse2 = "";

        public string Adresse2
        {
            get { return _Adresse2; }
        }

        private string _Adresse3 = "";

        public string Adresse3
        {
            get { return _Adresse3; }
        }

        private string _CP = "";

        public string CodePostal
        {
            get { return _CP; }
        }

        private string _Ville = "";

        public string Ville
        {
            get { return _Ville; }
        }

        private InfosPays _Pays = InfosPays.Empty;

        public InfosPays Pays
        {
            get { return _Pays; }
        }

        private string _RaisonSociale = "";

        public string RaisonSociale
        {
            get { return _RaisonSociale; }
        }

        /// <summary>
        /// Has no initializer, so an instance not filled from a row holds the enum's zero value.
        /// </summary>
        private RepCommon.TypeAdresses _TypeAdr;

        public RepCommon.TypeAdresses Type
        {
            get { return _TypeAdr; }
        }

        private string _Tel = "";

        public string Telephone
        {
            get { return _Tel; }
        }

        private string _Fax = "";

        public string Fax
        {
            get { return _Fax; }
        }

        private int _Flags = 0;

        public int Flags
        {
            get { return _Flags; }
        }

        /// <summary>
        /// Private, so instances come only from Empty or CreateFromDataReader; the fields are set
        /// there once and the properties expose no setters.
        /// </summary>
        private InfosAdresse() { }

        #region Utilitaires

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal; null stays null,
        /// which string.Format then writes as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Aliases each address column as alias_column; with adresse_alias "adr" the city comes
        /// back as adr_ville. The country fields from InfosPays.GetSqlFields follow the last
        /// trailing comma, so the list ends with them and needs no extra separator.
        /// </summary>
        public static string GetSqlFields(string adresse_alias, string pays_alias)
        {
            return string.Format(
                "{0}.no_adresses AS {0}_no_adresses, " +
                "{0}.libelle AS {0}_libelle, " +
                "{0}.adresse1 AS {0}_adresse1, " +
                "{0}.adresse2 AS {0}_adresse2, " +
                "{0}.adresse3 AS {0}_adresse3, " +
                "{0}.code_postal AS {0}_code_postal, " +
                "{0}.ville AS {0}_ville, " +
                "{0}.raisonsociale AS {0}_raisonsociale, " +
                "{0}.typeadresse AS {0}_typeadresse, " +
                "{0}.tel1 AS {0}_tel1, " +
                "{0}.fax AS {0}_fax, " +
                "{0}.flag AS {0}_flag, " +
                InfosPays.GetSqlFields(pays_alias),
                adresse_alias);
        }

        #region Create from No

        /// <summary>
        /// Returns null when no row matches; if several rows come back, the first one read is
        /// returned.
        /// </summary>
        public static InfosAdresse CreateFromNo(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string No)
        {
            InfosAdresse[] Infos = CreateFromNos(LoadingTraitment, SqlPool, new string[] { No });
            if (Infos.Length < 1)
                return null;
            return Infos[0];
        }

        #endregion

        #region Create from No Membre and Libellé

        /// <summary>
        /// Matches addresses linked to the member either directly by no_membre or through the
        /// address of the member's familleclient, and whose libelle equals the given one in lower
        /// case. Libelle must not be null, since ToLower is called on it. Example: member M1 whose
        /// family points at address A5 gets A5 plus every address with no_membre M1, each kept only
        /// if its libelle matches.
        /// </summary>
        public static InfosAdresse[] CreateFromMembreLibelle(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string NoMembre, string Libelle)
        {
            SQLDirectReader Reader = new SQLDirectReader(SqlPool,
                "SELECT " + GetSqlFields("adr", "pays") + string.Format(    // Infos adresse
                " FROM adresses AS adr " +
                " LEFT JOIN pays AS pays ON (pays.no_pays = adr.no_pays)" + // Pays
                " WHERE (adr.no_membre = '{0}' OR adr.no_adresses IN (SELECT f.no_adresses FROM membre AS lm LEFT JOIN familleclient AS f ON (f.no_familleclient = lm.no_familleclient) WHERE lm.no_membre = '{0}')) AND adr.libelle = '{1}'", EscapeSql(NoMembre), EscapeSql(Libelle.ToLower())));
            List<InfosAdresse> TempFullData = new List<InfosAdresse>();
            // The handler finds its target list through ContextData, so the list must be set
            // before Execute runs.
            Reader.ContextData = TempFullData;
            Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(loadFromNo_DatasTraitment);
            Reader.Execute(LoadingTraitment);
            // Gives an empty array, not null, when nothing matches.
            return TempFullData.ToArray();
        }

        /// <summary>
        /// The array from CreateFromMembreLibelle is never null, so the check only guards the empty
        /// case. The query has no ORDER BY, so which match comes first depends on the database's
        /// row order.
        /// </summary>
        public static InfosAdresse CreateFromFirstMembreLibelle(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string NoMembre, string Libelle)
        {
            InfosAdresse[] Adrs = CreateFromMembreLibelle(LoadingTraitment, SqlPool, NoMembre, Libelle);
            if (Adrs != null && Adrs.Length > 0)
            {
                return Adrs[0];
            }
            return null;
        }

        #endregion

        #region Create from Nos

        /// <summary>
        /// The IN list is built from Nos by RepCommon.StringSQL.GenerationIN. Results follow
        /// database order, not the order of Nos, and a number with no row simply adds no element.
        /// </summary>
        public static InfosAdresse[] CreateFromNos(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, params string[] Nos)
        {
            SQLDirectReader Reader = new SQLDirectReader(SqlPool,
                    "SELECT " + GetSqlFields("adr", "pays") +                   // Infos adresse
                    " FROM adresses AS adr " +
                    " LEFT JOIN pays AS pays ON (pays.no_pays = adr.no_pays)" + // Pays
                    " WHERE no_adresses IN (" + RepCommon.StringSQL.GenerationIN(Nos) + ")");
            List<InfosAdresse> TempFullData = new List<InfosAdresse>();
            Reader.ContextData = TempFullData;
            Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(loadFromNo_DatasTraitment);
            Reader.Execute(LoadingTraitment);
            return TempFullData.ToArray();
        }

        #endregion

        #region Create from No Membre

        public static InfosAdresse[] CreateFromNoMembre(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string No)
        {
            // Selects the addresses owned by the member plus the one its familleclient points to.
            // The LEFT JOIN keeps members with no family; for them bf.no_adresses is null, so only
            // the direct ownership test can match.
            string SubQuery =
                string.Format("select ba.no_adresses from membre as bm left join familleclient as bf on (bf.no_familleclient = bm.no_familleclient), adresses AS ba where bm.no_membre = '{0}' and (ba.no_membre = bm.no_membre or ba.no_adresses = bf.no_adresses)", EscapeSql(No));
            SQLDirectReader Reader = new SQLDirectReader(SqlPool,
                    "SELECT " + GetSqlFields("adr", "pays") +                          // Infos adresse
                    " FROM adresses AS adr " +
                    " LEFT JOIN pays AS pays ON (pays.no_pays = adr.no_pays)" +        // Pays
                    " WHERE no_adresses IN (" + SubQuery + ")");
            List<InfosAdresse> TempFullData = new List<InfosAdresse>();
            Reader.ContextData = TempFullData;
            Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(loadFromNo_DatasTraitment);
            Reader.Execute(LoadingTraitment);
            return TempFullData.ToArray();
        }

        #endregion

        #region Common functions

        /// <summary>
        /// Runs once per result set and makes a new InfosReaderAntiDoubleInstance on each call, so
        /// MakeUnique sees only the rows of that result. CancelCheck is called before each row is
        /// converted.
        /// </summary>
        private static void loadFromNo_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            List<InfosAdresse> TempFullData = (List<InfosAdresse>)Reader.ContextData;
            InfosReaderAntiDoubleInstance Ai = new InfosReaderAntiDoubleInstance();
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                TempFullData.Add(CreateFromDataReader("adr", "pays", SqlDataResult.DataReader, Ai));
            }
        }

        /// <summary>
        /// Reads every column by name through GetOrdinal, so the column order in the SELECT does
        /// not matter, but the aliases must match those given to GetSqlFields.
        /// </summary>
        public static InfosAdresse CreateFromDataReader(string adresse_alias, string pays_alias, IDataReader DataReader, InfosReaderAntiDoubleInstance antiDoubleInstances)
        {
            InfosAdresse Adresse = new InfosAdresse();
            Adresse._NoAdresse = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_no_adresses"));
            Adresse._Adresse1 = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_adresse1"));
            Adresse._Adresse2 = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_adresse2"));
            Adresse._Adresse3 = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_adresse3"));
            Adresse._CP = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_code_postal"));
            Adresse._Fax = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_fax"));
            // The flag column is read as text and converted; text that is not an integer throws
            // FormatException, and a null string gives 0.
            Adresse._Flags = Convert.ToInt32(DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_flag")));
            Adresse._Libelle = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_libelle"));
            Adresse._RaisonSociale = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_raisonsociale"));
            Adresse._Tel = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_tel1"));
            // Enum.Parse accepts either a member name or its numeric text; any other text throws
            // ArgumentException.
            Adresse._TypeAdr = (RepCommon.TypeAdresses)Enum.Parse(typeof(RepCommon.TypeAdresses), DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_typeadresse")));
            Adresse._Ville = DataReader.GetString(DataReader.GetOrdinal(adresse_alias + "_ville"));
            InfosPays Pays = InfosPays.CreateFromDataReader(pays_alias, DataReader);
            // Without the helper each address keeps the InfosPays it was read with; with it, the
            // address stores whatever MakeUnique returns for that country.
            if (antiDoubleInstances != null)
            {
                Pays = antiDoubleInstances.MakeUnique(Pays);
            }
            Adresse._Pays = Pays;
            return Adresse;
        }

        #endregion

        #endregion
    }
}

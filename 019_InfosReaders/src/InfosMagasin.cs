/*
 * Loads stores from the magasin table with their country, currency and company, then links each
 * store to the depot that serves it. Every public lookup runs the same joined query from _GetQuery
 * over all stores, and CreateFromNos then picks the wanted numbers out of the resulting
 * InfosMagasins. Rows go through loadFromNo_DatasTraitment into a list held in the reader's
 * ContextData, each one built by CreateFromDataReader. CreateFromBase then resolves the Depot
 * references among the loaded instances. Three visibility flags come from SQL expressions that an
 * optional FilterComponent supplies, and they default to true.
 */
using RepGestionSQL;
using TemplateObjet;
using System.Collections.Generic;
using System.Data;
using TemplateObjet.API;
using System.Runtime.CompilerServices;
using Filters;
using RepCommon;
using RepGestionBase;

namespace InfosReaders
{
    public class InfosMagasin : IInfosReader
    {
        private string _NoMagasin = "";

        public string NoMagasin
        {
            get { return _NoMagasin; }
        }
        
        private int _CodeMagasin = 0;

        public int CodeMagasin
        {
            get { return _CodeMagasin; }
        }

        private bool _EnQuarantaine = false;
        
        public bool EnQuarantaine
        {
            get { return _EnQuarantaine; }
        }

        /// <summary>
        /// True when at least one store row names this store in code_depot, as worked out by the
        /// isdepot subquery.
        /// </summary>
        private bool _JeSuisUnDepot = false;

        public bool IsDepot
        {
            get { return _JeSuisUnDepot; }
        }

        /// <summary>
        /// The three visibility flags come from the lvalid, lvalidc and lvalidd columns. Each holds
        /// the FilterComponent's expression for, in turn, the store query, the _view_magasinc view
        /// and the _view_magasind view, or true when no filter supplies one.
        /// </summary>
        private bool _ExistForLoadingUser = false;

        public bool IsVisibleByLoadingUser
        {
            get { return _ExistForLoadingUser; }
        }

        private bool _ExistForTraC = false;

        public bool IsVisibleByTraC
        {
            get { return _ExistForTraC; }
        }

        private bool _ExistForTraD = false;

        public bool IsVisibleByTraD
        {
            get { return _ExistForTraD; }
        }

        /// <summary>
        /// Builds a new instance on every read, so two Empty values are never the same reference.
        /// </summary>
        public static InfosMagasin Empty
        {
            get { return new InfosMagasin(); }
        }

        /// <summary>
        /// _NoDepot keeps the raw code_depot value. _Depot is set only by CreateFromBase and stays
        /// null for instances built directly by CreateFromDataReader.
        /// </summary>
        private string _NoDepot = "";
        private InfosMagasin _Depot;

        public InfosMagasin Depot
        {
            get { return _Depot; }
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

        private string _EMail = "";

        public string Email
        {
            get { return _EMail; }
        }

        private string _Website = "";

        public string Website
        {
            get { return _Website; }
        }
        
        private InfosMonnaie _Monnaie = InfosMonnaie.Empty;

        public InfosMonnaie Monnaie
        {
            get { return _Monnaie; }
        }

        private InfosSociete _Societe = InfosSociete.Empty;

        public InfosSociete Societe
        {
            get { return _Societe; }
        }

        private FormatDate.JourBase _JourOuvertures = (FormatDate.JourBase)2;

        public FormatDate.JourBase JourOuvertures
        {
            get { return _JourOuvertures; }
        }

        public InfosMagasin() {}

        #region Utilitaires

        /// <summary>
        /// Passes true for all three visibility expressions, so callers that join stores into their
        /// own queries always get true visibility flags.
        /// </summary>
        public static string GetSqlFields(string magasin_alias, string pays_alias, string monnaies_magasin_alias, string societe_alias, string pays_soc_alias)
        {
            return GetSqlFields(magasin_alias, pays_alias, monnaies_magasin_alias, societe_alias, pays_soc_alias, "true", "true", "true");
        }

        /// <summary>
        /// Only the store part goes through string.Format; the company, currency and country fields
        /// are appended afterwards, joined by ", ". The isdepot subquery uses the alias alias_mag2
        /// so it does not clash with the outer alias.
        /// </summary>
        private static string GetSqlFields(string magasin_alias, string pays_alias, string monnaies_magasin_alias, string societe_alias, string pays_soc_alias,
            string valid_mag_field, string valid_mag_fieldc, string valid_mag_fieldd)
        {
            return string.Format(
       @"{0}.no_magasin AS {0}_no_magasin, 
                {0}.code_magasin AS {0}_code_magasin, 
                {0}.code_depot AS {0}_code_depot, 
                (SELECT count(no_magasin) FROM magasin AS {0}_mag2 WHERE {0}_mag2.code_depot= {0}.no_magasin) > 0 AS {0}_isdepot, 
                {0}.nom AS {0}_nom, 
                {0}.adresse1 AS {0}_adresse1, 
                {0}.adresse2 AS {0}_adresse2, 
                {0}.adresse3 AS {0}_adresse3, 
                {0}.code_postal AS {0}_code_postal, 
                {0}.ville AS {0}_ville, 
                {0}.tel1 AS {0}_tel1, 
                {0}.fax AS {0}_fax, 
                {0}.mail1 AS {0}_mail1, 
                {0}.web1 AS {0}_web1, 
                {0}.jourouverture AS {0}_jourouverture, 
                {0}.quarantaine AS {0}_quarantaine, 
                (" + valid_mag_field + @") AS {0}_lvalid,
                (" + valid_mag_fieldc + @") AS {0}_lvalidc,
                (" + valid_mag_fieldd + @") AS {0}_lvalidd,
                {0}.no_pays AS {0}_no_pays, ", magasin_alias)
                +
                InfosSociete.GetSqlFields(
                    societe_alias, pays_soc_alias) + @", " + InfosMonnaie.GetSqlFields(monnaies_magasin_alias) + ", " + InfosPays.GetSqlFields(pays_alias);
        }

        #region Create from No

        /// <summary>
        /// Returns null when no loaded store has that number.
        /// </summary>
        public static InfosMagasin CreateFromNo(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string No)
        {
            InfosMagasin[] Infos = CreateFromNos(LoadingTraitment, SqlPool, new string[] { No });
            if (Infos.Length < 1)
                return null;
            return Infos[0];
        }

        #endregion

        /// <summary>
        /// forcedFilter removes no rows: its expressions only fill the visibility flags, so every
        /// store is returned, ordered by code_magasin.
        /// </summary>
        public static InfosMagasins CreateFromBase(ProgressTraitment loadingTraitment, ISqlConnectionsPool sqlPool, FilterComponent forcedFilter = null)
        {
            return CreateFromBase(loadingTraitment, new SQLDirectReader(sqlPool, _GetQuery(forcedFilter, null)));
        }
        
        /// <summary>
        /// FilterQuery gets each FROM text in turn, and SQLFilter is read right after each call; an
        /// empty SQLFilter keeps true. ValidityClause LEFT JOINs the two views so the magc and magd
        /// aliases exist in the main query. A non-empty where is appended with no ORDER BY;
        /// otherwise rows are sorted by code_magasin, and that order also decides the default
        /// depot.
        /// </summary>
        private static string _GetQuery(FilterComponent forcedFilter, string where)
        {
            string FromClause = @" FROM magasin AS mag 
                    LEFT JOIN monnaies AS mon ON (mon.no_monnaies = mag.no_monnaies) 
                    LEFT JOIN pays AS p ON (p.no_pays = mag.no_pays)
                    LEFT JOIN societe AS soc ON (soc.no_societe = mag.no_societe) 
                    LEFT JOIN pays AS psoc ON (psoc.no_pays = soc.no_pays) ";
            string ValidityClause = @"LEFT JOIN _view_magasinc AS magc ON(magc.no_magasinc = mag.no_magasin) LEFT JOIN _view_magasind AS magd ON(magd.no_magasind = mag.no_magasin) ";

            string ValidityClauseC = @" FROM _view_magasinc AS magc ";
            string ValidityClauseD = @" FROM _view_magasind AS magd ";

            string ValidExp = "true";
            string ValidExpC = "true";
            string ValidExpD = "true";
            if (forcedFilter != null)
            {
                forcedFilter.FilterQuery(FromClause);
                if (forcedFilter.SQLFilter != "")
                    ValidExp = forcedFilter.SQLFilter;

                forcedFilter.FilterQuery(ValidityClauseC);
                if (forcedFilter.SQLFilter != "")
                    ValidExpC = forcedFilter.SQLFilter;

                forcedFilter.FilterQuery(ValidityClauseD);
                if (forcedFilter.SQLFilter != "")
                    ValidExpD = forcedFilter.SQLFilter;
            }
            string baseQuery = "SELECT " + GetSqlFields("mag", "p", "mon", "soc", "psoc", ValidExp, ValidExpC, ValidExpD) +  // Infos magasin
                               FromClause + ValidityClause;
            if (where != null && where != "")
                return baseQuery + " WHERE " + where;
            return baseQuery + " ORDER BY mag.code_magasin";
        }

        #region Create from Nos

        /// <summary>
        /// Reads every store and then selects the numbers in memory through GetByNos, so a Depot
        /// link can point to a store that was not asked for.
        /// </summary>
        public static InfosMagasin[] CreateFromNos(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, params string[] Nos)
        {
            return CreateFromBase(LoadingTraitment, new SQLDirectReader(SqlPool, _GetQuery(null, null))).GetByNos(Nos);
        }

        #endregion

        #region Common functions

        /// <summary>
        /// The first depot in row order becomes the default depot. Every other store takes the
        /// store named in its code_depot when that store was loaded, otherwise it takes the
        /// default. The default depot keeps a null Depot. Example: S1 is a depot, S2 has code_depot
        /// S1 and S3 has none; this gives S2→S1, S3→S1 and S1→null.
        /// </summary>
        private static InfosMagasins CreateFromBase(ProgressTraitment LoadingTraitment, SQLDirectReader loadFromReader)
        {
            List<InfosMagasin> TempFullData = new List<InfosMagasin>();
            loadFromReader.ContextData = TempFullData;
            loadFromReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(loadFromNo_DatasTraitment);
            loadFromReader.Execute(LoadingTraitment);
            // Remplace les Depot des magasins par les instances du tableaux. Remplace aussi NoDepot par sa reference dans le tableaux
            InfosMagasin depotDefaut = null;
            Dictionary<string, InfosMagasin> index = new Dictionary<string, InfosMagasin>();
            foreach (InfosMagasin info in TempFullData)
            {
                if (info._JeSuisUnDepot && depotDefaut == null)
                    depotDefaut = info;
                // Dictionary.Add throws ArgumentException if two rows share a no_magasin, so the
                // query must return one row per store.
                index.Add(info._NoMagasin, info);
            }
            foreach (InfosMagasin info in TempFullData)
            {
                info._Depot = null;
                if (info != depotDefaut)
                {
                    if (info._NoDepot != "" && info._NoDepot != null && index.ContainsKey(info._NoDepot))
                        info._Depot = index[info._NoDepot];
                    if (info._Depot == null)
                        info._Depot = depotDefaut;
                }
            }
            return new InfosMagasins(TempFullData);
        }

        private static void loadFromNo_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            List<InfosMagasin> TempFullData = (List<InfosMagasin>)Reader.ContextData;
            // Made once per result set, so MakeUnique works only across the rows of that one
            // result.
            InfosReaderAntiDoubleInstance Ai = new InfosReaderAntiDoubleInstance();
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                TempFullData.Add(CreateFromDataReader("mag", "p", "mon", "soc", "psoc", SqlDataResult.DataReader, Ai));
            }
        }

        public static InfosMagasin CreateFromDataReader(string magasin_alias, string pays_alias, string monnaies_magasin_alias, string societe_alias, string pays_soc_alias, IDataReader DataReader, InfosReaderAntiDoubleInstance antiDoubleInstances)
        {
            InfosMagasin Magasin = new InfosMagasin();
            Magasin._NoMagasin = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_no_magasin"));
            // A null store number, as when this store is outer-joined and has no row, returns a
            // new Empty instead of a partly filled store.
            if (Magasin._NoMagasin == null)
                return InfosMagasin.Empty;
            Magasin._CodeMagasin = DataReader.GetInt32(DataReader.GetOrdinal(magasin_alias + "_code_magasin"));
            Magasin._Libelle = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_nom"));
            Magasin._Adresse1 = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_adresse1"));
            Magasin._Adresse2 = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_adresse2"));
            Magasin._Adresse3 = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_adresse3"));
            Magasin._CP = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_code_postal"));
            Magasin._Fax = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_fax"));
            Magasin._Tel = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_tel1"));
            Magasin._Ville = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_ville"));
            Magasin._EMail = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_mail1"));
            Magasin._Website = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_web1"));
            Magasin._EnQuarantaine = DataReader.GetBoolean(DataReader.GetOrdinal(magasin_alias + "_quarantaine"));
            Magasin._NoDepot = "";
            // Any exception while reading code_depot, such as a missing column, is swallowed and
            // leaves the number empty. A null is also turned into an empty string, so
            // CreateFromBase treats both cases as having no configured depot.
            try
            {
                Magasin._NoDepot = DataReader.GetString(DataReader.GetOrdinal(magasin_alias + "_code_depot"));
                if (Magasin._NoDepot == null)
                    Magasin._NoDepot = "";
            }
            catch { }
            Magasin._JeSuisUnDepot = DataReader.GetBoolean(DataReader.GetOrdinal(magasin_alias + "_isdepot"));
            Magasin._ExistForLoadingUser = DataReader.GetBoolean(DataReader.GetOrdinal(magasin_alias + "_lvalid"));
            Magasin._ExistForTraC = DataReader.GetBoolean(DataReader.GetOrdinal(magasin_alias + "_lvalidc"));
            Magasin._ExistForTraD = DataReader.GetBoolean(DataReader.GetOrdinal(magasin_alias + "_lvalidd"));
            
            // The integer is cast to the enum with no check, so any value is kept as read.
            Magasin._JourOuvertures = (FormatDate.JourBase)DataReader.GetInt32(
                DataReader.GetOrdinal(magasin_alias + "_jourouverture"));
            Magasin._Pays = InfosPays.CreateFromDataReader(pays_alias, DataReader);
            Magasin._Monnaie = InfosMonnaie.CreateFromDataReader(monnaies_magasin_alias, DataReader);
            // The company reader already gets antiDoubleInstances, and the company it returns also
            // goes through MakeUnique below, along with the country and currency.
            Magasin._Societe = InfosSociete.CreateFromDataReader(societe_alias, pays_soc_alias, DataReader, antiDoubleInstances);
            if (antiDoubleInstances != null)
            {
                Magasin._Pays = antiDoubleInstances.MakeUnique(Magasin._Pays);
                Magasin._Monnaie = antiDoubleInstances.MakeUnique(Magasin._Monnaie);
                Magasin._Societe = antiDoubleInstances.MakeUnique(Magasin._Societe);
            }
            return Magasin;
        }

        #endregion

        /// <summary>
        /// Passes the store code, name, city and company label, in that order, to
        /// ProcedureFormatage.NomMagasin.
        /// </summary>
        public string ToString(TemplateObjet.ParamsControl.IParamsValues UserParam)
        {
            return ProcedureFormatage.NomMagasin(UserParam, null, new string[]{_CodeMagasin.ToString(), _Libelle, _Ville, _Societe.Libelle});
        }

        /// <summary>
        /// Retourne TRUE si c'est le même magasin
        /// </summary>
        public bool IsSameEntity(InfosMagasin otherMagasin)
        {
            // Compares NoMagasin only, so two separate instances of one store count as the same;
            // two Empty instances also match, since both have an empty number.
            if (otherMagasin == null || otherMagasin._NoMagasin != _NoMagasin)
                return false;
            return true;
        }

        #endregion
    }
}

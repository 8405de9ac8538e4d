/*
 * Loads a cash-register closing report (Z report) for a date range and a set of registers. Load
 * builds eleven SELECT queries and passes them to an SQLDirectReader, which hands each result set
 * to Read_DatasTraitment by the query's UID. Query 0 fills the store table _Magasins first; the
 * other handlers depend on it, because GetPageResult ignores stores it does not hold. Every row is
 * summed into Totalisation. When doDetails is set, each row is also summed into a PageResult in
 * Details, keyed by date, store and register. Load holds a lock for its whole run because it
 * clears and rebuilds the shared results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using RepGestionSQL;

using logger;
using RepCommon;

using TemplateObjet;
using TemplateObjet.ParamsControl;
using TemplateObjet.API;

using LoadResources;

using Filters.Extractor;
using Filters;

namespace EditionsSpec.Brouillard
{
    /// <summary>
    /// Owns the report settings: the filter, the user parameters, the render culture and the option
    /// flags. It also owns the results, which Load overwrites, so readers should use Totalisation
    /// and Details only after Load has returned.
    /// </summary>
    public class ZCaisse
    {
        #region Variables globales

        public bool RemiseBanque;
        public bool RemiseEs;

        public bool Bons;

        /// <summary>
        /// When false, GetPageResult never creates detail pages. Everything then goes into
        /// Totalisation only, and Details stays empty.
        /// </summary>
        public bool doDetails;

        /// <summary>
        /// Re-reads the "Date.Vte" date filter on every access, with no caching. It falls back to
        /// the current time when there is no filter or no such date filter, so two reads in a row
        /// can differ in that case.
        /// </summary>
        public DateTime DateDeb
        {
            get
            {
                if (_Filter == null) return DateTime.Now;

                DateFilter DF = _Filter.GetRawDateFilter("Date.Vte");

                // A missing date filter and a missing filter component give the same fallback
                // value.
                if (DF == null) return DateTime.Now;

                return DF.Date.CalculDateDebut();
            }
        }

        /// <summary>
        /// Same lookup as DateDeb, but it uses the end of the filter's date range. With no filter,
        /// DateDeb and DateFin are both "now", which makes a one-day range for the RbRemise check
        /// in the payment handler.
        /// </summary>
        public DateTime DateFin
        {
            get
            {
                if (_Filter == null) return DateTime.Now;

                DateFilter DF = _Filter.GetRawDateFilter("Date.Vte");

                if (DF == null) return DateTime.Now;

                return DF.Date.CalculDateFin();
            }
        }

        /// <summary>
        /// Only the constructor that takes explicit bounds sets this. The constructor that takes a
        /// ready-made FilterComponent leaves it at 0, and so does _caisse_fin.
        /// </summary>
        private int _caisse_deb;
        public int CaisseDeb
        {
            get { return _caisse_deb; }
        }

        private int _caisse_fin;
        public int CaisseFin
        {
            get { return _caisse_fin; }
        }

        /// <summary>
        /// True unless a "Caisse" filter exists and reports an active filter, so a missing filter
        /// component means all registers are included.
        /// </summary>
        public bool AllCaisse
        {
            get
            {
                if (_Filter == null) return true;
                Filter CaisseFilter = _Filter.GetRawFilter("Caisse");
                if (CaisseFilter == null) return true;
                if (CaisseFilter.HaveActiveFilter() == true) return false;
                return true;
            }
        }

        //Culture de rendu
        private CultureInfo _RenderCulture;
        public CultureInfo RenderCulture
        {
            get { return _RenderCulture; }
        }

        //Filtres utilisés
        private Filters.FilterComponent _Filter;
        public Filters.FilterComponent Filter
        {
            get { return _Filter; }
        }

        //Parametres utilisateur
        private IParamsValues _UserParams;
        public IParamsValues UserParams
        {
            get { return _UserParams; }
        }

        #endregion

        #region Variables membres accessibles en lecture

        /// <summary>
        /// Serialises Load calls on one instance, so two loads cannot clear and fill Totalisation
        /// and Details at the same time.
        /// </summary>
        private readonly object _Mutex = new object();

        /// <summary>
        /// Store number to display info, rebuilt from query 0 on each load. GetPageResult treats a
        /// store that is not here as unknown and returns null for it.
        /// </summary>
        private readonly Dictionary<string, InfoMagasin> _Magasins = new Dictionary<string, InfoMagasin>();

        /// <summary>
        /// Overwritten for every row of query 0, so after loading it holds the first-currency name
        /// from the last store row read.
        /// </summary>
        public string NomMonnaies = "";

        /// <summary>
        /// Per-store display data: the formatted store name, the second currency's name and symbol,
        /// and the numbers of the main and double currency.
        /// </summary>
        public class InfoMagasin
        {
            public string Nom;
            public string NomMonnaies2 = "Inconnue";
            public string Symbole2 = "?";
            public string No_Monnaies = "";
            public string No_Double_Monnaie = " ";

            public InfoMagasin()
            {
            }

            /// <summary>
            /// A null or blank Symbole2 or NomMonnaies2 keeps the defaults "?" and "Inconnue", so
            /// report code can print these fields without a null check. The currency numbers are
            /// copied as given, null included.
            /// </summary>
            public InfoMagasin(string Nom, string NomMonnaies2, string Symbole2, string No_Monnaies, string No_Double_Monnaie)
            {
                this.Nom = Nom;

                if (Symbole2 != null && Symbole2.Trim() != "")
                    this.Symbole2 = Symbole2;

                if (NomMonnaies2 != null && NomMonnaies2.Trim() != "")
                    this.NomMonnaies2 = NomMonnaies2;

                this.No_Monnaies = No_Monnaies;
                this.No_Double_Monnaie = No_Double_Monnaie;
            }
        }

        /// <summary>
        /// Running totals for one payment mode on one page. The payment handler fills it from every
        /// matching row, adding to Montant and Devise and adjusting EnPlus and EnMoins.
        /// </summary>
        public class InfoReglement
        {
            public string Libelle = LoadPack.Translate("Inconnue");
            public decimal Montant;
            /// <summary>
            /// EnPlus counts positive net cash balances and EnMoins counts negative ones. EnMoins
            /// is decremented for a negative balance, so its count is held as a negative number.
            /// </summary>
            public int EnPlus;
            public int EnMoins;
            public ComportementReglement Flag;
            public string NomMonnaie2;
            public decimal Devise;
            public string No_Monnaies;

            public InfoReglement()
            {
            }

            public InfoReglement(string Libelle, ComportementReglement Flag, string NomMonnaie2, string No_Monnaies)
            {
                this.Libelle = Libelle;
                this.Flag = Flag;
                this.NomMonnaie2 = NomMonnaie2;
                this.No_Monnaies = No_Monnaies;
            }
        }

        /// <summary>
        /// One dated settlement line, used for deferred payments and for the card, cheque and cash
        /// lists. A null or blank symbol keeps the default "?".
        /// </summary>
        public class InfoRemiseBanque
        {
            public decimal Montant;
            public decimal Devise;
            public DateTime DateRemise = DateTime.MinValue;
            public string Symbole2 = "?";

            public InfoRemiseBanque()
            {
            }

            public InfoRemiseBanque(decimal Montant, decimal Devise, DateTime DateRemise, string Symbole2)
            {
                this.DateRemise = DateRemise;
                this.Devise = Devise;
                this.Montant = Montant;

                if (Symbole2 != null && Symbole2.Trim() != "")
                    this.Symbole2 = Symbole2;
            }
        }

        /// <summary>
        /// Float and cash deposit amounts for one currency. UpdateGestionCaisse adds to them when
        /// the same currency number shows up again.
        /// </summary>
        public class InfoGestionCaisse
        {
            public decimal FondCaisse;
            public decimal RemiseBanque;
            public string No_Monnaies;
            public string Monnaies;

            public InfoGestionCaisse()
            {
            }

            public InfoGestionCaisse(decimal FondCaisse, decimal RemiseBanque, string No_Monnaies, string Monnaies)
            {
                this.FondCaisse = FondCaisse;
                this.RemiseBanque = RemiseBanque;
                this.No_Monnaies = No_Monnaies;
                this.Monnaies = Monnaies;
            }
        }

        /// <summary>
        /// Blind-deposit total for one payment mode. UpdateRemiseAveugle keys it by payment number
        /// and sums its Montant.
        /// </summary>
        public class InfoRemiseAveugle
        {
            public decimal Montant;
            public string Libelle;
            public string No_Reglement;

            public InfoRemiseAveugle()
            {
            }

            public InfoRemiseAveugle(decimal Montant, string Libelle, string No_Reglement)
            {
                this.Montant = Montant;
                this.Libelle = Libelle;
                this.No_Reglement = No_Reglement;
            }
        }

        /// <summary>
        /// Holds every total the report shows for one scope. That scope is either the whole
        /// selection (Totalisation) or one date/store/register (an entry in Details). Each read
        /// handler adds into it.
        /// </summary>
        public class PageResult
        {
            public decimal TotalVtes;
            public decimal TotalRetours;
            public decimal TotalSoldes;
            public decimal TotalPromo;
            public int QteVte;
            public int QteRet;
            public int NbDebits;
            /// <summary>
            /// The ticket-counter handler overwrites these on every row, so they hold the values of
            /// the last row read for this page.
            /// </summary>
            public bool FinDeJournee;
            public string Controle = "";

            public decimal totalRemiseCaisse;
            public Dictionary<string, InfoReglement> Reglements = new Dictionary<string, InfoReglement>();
            public decimal totalEspece;
            public decimal totalFraisDeCaisse;
            public decimal totalPassages;

            public List<InfoRemiseBanque> listeCarte = new List<InfoRemiseBanque>();
            public List<InfoRemiseBanque> listeCheque = new List<InfoRemiseBanque>();
            public List<InfoRemiseBanque> listeEs = new List<InfoRemiseBanque>();
            public List<string> listeMonnaie = new List<string>();

            /// <summary>
            /// Defective-item group: the product or sub-family code, the quantity and the amount.
            /// </summary>
            public class Defectueux
            {
                public int Nombre;
                public decimal Amount;
                public string Code = "";
            }

            /// <summary>
            /// An issued voucher. The voucher handler sorts it into the credit-note, deposit or
            /// down-payment list by voucher type.
            /// </summary>
            public class Emission
            {
                public decimal Montant;
                public string Code = "";
                public DateTime Date = DateTime.Today;
            }

            public List<Emission> ListAvoir = new List<Emission>();
            public List<Emission> ListAcompte = new List<Emission>();
            public List<Emission> ListArrhes = new List<Emission>();

            public int NombreDefectueux;
            public readonly List<Defectueux> ListDefectueux = new List<Defectueux>();

            /// <summary>
            /// Working state for the payment handler's cash sign tracking: the running cash balance
            /// of the current sale line and that line's number. They are kept per page, so each
            /// page compares only with the previous row it received itself.
            /// </summary>
            public decimal especedebit;
            public string oldno_ligvte = "";
            /// <summary>
            /// Assigned, not summed, by the header handler, so each holds the float and bank
            /// deposit of the last header row that reached this page.
            /// </summary>
            public decimal fontCaisse;
            public decimal remiseBanque;

            public List<InfoRemiseBanque> ListeRGDIF = new List<InfoRemiseBanque>();
            public Dictionary<string, InfoGestionCaisse> ListeGestionCaisse = new Dictionary<string, InfoGestionCaisse>();
            public Dictionary<string, InfoRemiseAveugle> ListeRemiseAveugle = new Dictionary<string, InfoRemiseAveugle>();

            /// <summary>
            /// Stores seen by this page. On Totalisation, GetPageResult adds each store the first
            /// time it is looked up. A detail page holds only its own store.
            /// </summary>
            public Dictionary<string, InfoMagasin> Magasins = new Dictionary<string, InfoMagasin>();

            /// <summary>
            /// Resets counters and lists. Magasins, FinDeJournee, Controle, oldno_ligvte,
            /// fontCaisse and remiseBanque are not reset here.
            /// </summary>
            public void Clear()
            {
                TotalRetours = 0;
                TotalSoldes = 0;
                TotalPromo = 0;
                TotalVtes = 0;
                NbDebits = 0;

                ListAcompte.Clear();
                ListArrhes.Clear();
                ListAvoir.Clear();
                ListDefectueux.Clear();
                listeCarte.Clear();
                listeCheque.Clear();
                listeEs.Clear();

                QteRet = 0;
                QteVte = 0;
                NombreDefectueux = 0;

                especedebit = 0;

                ListeRGDIF.Clear();
                ListeGestionCaisse.Clear();
                ListeRemiseAveugle.Clear();
                Reglements.Clear();
                listeMonnaie.Clear();

                totalRemiseCaisse = 0;
                totalEspece = 0;
                totalFraisDeCaisse = 0;
                totalPassages = 0;
            }

            /// <summary>
            /// Sums the float and deposit for a currency already listed. Otherwise it adds an
            /// entry, and the currency name given on that first call is the one kept.
            /// </summary>
            public void UpdateGestionCaisse(string no_monnaie, string nom_monnaie, decimal fdc, decimal rbq)
            {
                if (ListeGestionCaisse.ContainsKey(no_monnaie))
                {
                    InfoGestionCaisse info = ListeGestionCaisse[no_monnaie];

                    info.FondCaisse += fdc;
                    info.RemiseBanque += rbq;
                }
                else
                {
                    ListeGestionCaisse.Add(no_monnaie, new InfoGestionCaisse(fdc, rbq, no_monnaie, nom_monnaie));
                }
            }

            /// <summary>
            /// Adds the amount to an existing entry for the payment number. The label from the
            /// first call is kept, and later labels are ignored.
            /// </summary>
            public void UpdateRemiseAveugle(string no_reglement, decimal Montant, string Libelle)
            {
                if (ListeRemiseAveugle.ContainsKey(no_reglement))
                {
                    InfoRemiseAveugle info = ListeRemiseAveugle[no_reglement];

                    info.Montant += Montant;
                }
                else
                {
                    ListeRemiseAveugle.Add(no_reglement, new InfoRemiseAveugle(Montant, Libelle, no_reglement));
                }
            }

            /// <summary>
            /// Rebuilds totalEspece from scratch out of the payment entries whose kind bits,
            /// isolated by fMask, equal fEspeces. Calling it more than once gives the same result,
            /// which is why both the payment and header handlers can call it.
            /// </summary>
            public void Totalize()
            {
                totalEspece = 0;

                foreach (InfoReglement info in Reglements.Values)
                {
                    if ((info.Flag & ComportementReglement.fMask) == ComportementReglement.fEspeces)
                    {
                        totalEspece += info.Montant;
                    }
                }
            }
        }

        /// <summary>
        /// The reference is readonly but the contents are not: Load clears this object and refills
        /// it on every run.
        /// </summary>
        public readonly PageResult Totalisation = new PageResult();
        /// <summary>
        /// Filled only when doDetails is true. There is one page per distinct date, store number
        /// and register number met in the data.
        /// </summary>
        public readonly Dictionary<DateMagCaisseIndex, PageResult> Details = new Dictionary<DateMagCaisseIndex, PageResult>();

        #endregion

        /// <summary>
        /// Uses the given FilterComponent as it is. The register bounds stay 0, and the dates come
        /// from the filter's "Date.Vte" entry.
        /// </summary>
        public ZCaisse(
            IParamsValues UserParams, CultureInfo RenderCulture, FilterComponent Filter,
            bool Details, bool RemiseBanque, bool Bons, bool RemiseBanqueEs)
        {
            _UserParams = UserParams;
            _RenderCulture = RenderCulture;
            _Filter = Filter;
            this.RemiseBanque = RemiseBanque;
            this.doDetails = Details;
            this.Bons = Bons;
            this.RemiseEs = RemiseBanqueEs;
        }

        /// <summary>
        /// Builds the filter from explicit dates, registers and stores through CreateForEntvte,
        /// then keeps the register bounds for the CaisseDeb and CaisseFin properties.
        /// </summary>
        public ZCaisse(
            ISqlConnectionsPool Lieur, IParamsValues UserParams, CultureInfo RenderCulture,
            bool Details, bool RemiseBanque, bool Bons,
            System.DateTime DateDeb, System.DateTime DateFin, bool AllCaisse, int CaisseDeb, int CaisseFin, IEnumerable<string> Mags,
            bool RemiseBanqueEs)
            : this(UserParams, RenderCulture, FilterComponent.CreateForEntvte(Lieur, UserParams, DateDeb, DateFin, AllCaisse, CaisseDeb, CaisseFin, Mags), 
                Details, RemiseBanque, Bons, RemiseBanqueEs)
        {
            _caisse_deb = CaisseDeb;
            _caisse_fin = CaisseFin;
        }

        /// <summary>
        /// Runs all report queries and fills Totalisation and Details through Read_DatasTraitment.
        /// It assumes a filter is set, because the first query already calls _Filter without a null
        /// check.
        /// </summary>
        public void Load(ProgressTraitment LoadTraitment, ISqlConnectionsPool Lieur)
        {
            lock (_Mutex)
            {
                _UserParams = UserParams;
                _RenderCulture = RenderCulture;

                //Raz des données
                Totalisation.Clear();
                // Detail pages from a previous load are dropped whole, so pages for keys missing
                // from this run's data do not survive.
                Details.Clear();

                //Requêtes SQL
                DateTime Date_debut = DateDeb;

                // When the range starts on a Monday, deferred payments are searched from the day
                // before. For example, a range Monday 8 to Friday 12 searches date_dif from Sunday
                // 7. Only query 3 uses Date_debut.
                if (DateDeb.DayOfWeek == DayOfWeek.Monday)
                {
                    Date_debut = Date_debut.AddDays(-1);
                }

                // Each query's UID is the case number in Read_DatasTraitment, which sends its rows
                // to the matching handler.
                SQLSelectQuery[] Queries = new SQLSelectQuery[]
                {
                    new SQLSelectQuery(0), //Magasins
                    new SQLSelectQuery(1), //Compteurs de tickets
                    new SQLSelectQuery(2), //Articles
                    new SQLSelectQuery(3), //Reglements differes
                    new SQLSelectQuery(4), //Gestion caisse
                    new SQLSelectQuery(5), //Remise aveugle
                    new SQLSelectQuery(6), //Reglements
                    new SQLSelectQuery(7), //Entetes: remise caisse et fond de caisse
                    new SQLSelectQuery(8), //CompterPassages
                    new SQLSelectQuery(9), //Defectueux
                    new SQLSelectQuery(10), //Emission Bons
                };

                // Every block below fills Queries[QueryIdx] and then moves QueryIdx on by one, so
                // the blocks must stay in the same order as the array.
                int QueryIdx = 0;

                // The handler reads columns 0 to 5 by position, then four columns from the
                // store-name helper starting at index 6, then the store number at index 10. Any
                // change here must keep that layout.
                Queries[QueryIdx].AddSelectField(
                    "m1.nom",
                    "m1.symbole",
                    "m2.nom",
                    "m2.symbole",
                    "m.no_monnaies",
                    "COALESCE(UPPER(m.no_double_monnaie), '')",
                    ProcedureFormatage.ChampSqlMagasin(new string[] { "m", "s" }),
                    "m.no_magasin"
                    );

                // The join with entvte lets the sales filter narrow the store list, but it can
                // repeat a store once per sale header. The handler skips those repeats.
                Queries[QueryIdx].FromClause =
                    "magasin AS m LEFT JOIN societe AS s ON (m.no_societe = s.no_societe) " +
                    "LEFT JOIN monnaies AS m1 ON(m1.no_monnaies = m.no_monnaies) LEFT JOIN monnaies AS m2 ON(m2.no_monnaies = m.no_double_monnaie) " +
                    "LEFT JOIN entvte AS e ON(e.no_magasin = m.no_magasin) ";

                // Sorting by store code keeps a store's repeated rows together, which the
                // handler's PreviousMag check relies on.
                Queries[QueryIdx].AddOrderByField("m.code_magasin");

                // Clears any table restriction left in the filter so that the store query is
                // filtered with the default table choice.
                _Filter.ResetPreciseTableToUse();
                _Filter.FilterQuery(Queries[QueryIdx].Query);
                // The filter clause is read after FilterQuery has been applied to this query. The
                // post-increment then moves on to the next query.
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // Counts sale lines per sale date, store and register, along with the end-of-day
                // flag and control field of the header.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "COUNT(l.no_ligvte)",
                    "e.findejournee",
                    "e.controle"
                    );

                // The WHERE clause that follows drops every line with at least one payment whose
                // kind bits equal fFraisCaisse. COALESCE turns a line with no payment rows into
                // false, so such a line is kept.
                Queries[QueryIdx].FromClause = "ligvte AS l LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)";

                //Exclusion des lignes réglées en frais de caisse
                Queries[QueryIdx].WhereClause = string.Format(
                      "COALESCE( ("
                    + "SELECT BOOL_OR(COALESCE(r.flag & {0}  = '{1}', false)) FROM modreg AS mr LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) "
                    + "WHERE  mr.no_ligvte = l.no_ligvte), false"
                    + ") = false"
                    , (int)ComportementReglement.fMask, (int)ComportementReglement.fFraisCaisse);

                _Filter.PreciseTableToUse("magasin", "entvte");
                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // Each row carries the summed quantity, the summed discount amount (quantity times
                // unit price minus line total), the summed line total, the sign of the quantity
                // and the sale status. The handler reads columns 3, 4, 5 and 7.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "SUM(d.qt_vte)",
                    "SUM(d.qt_vte * d.pv - d.pvt)",
                    "SUM(d.pvt)",
                    "d.qt_vte > 0",
                    "d.statutvte",
                    "l.no_entvte"
                    );

                Queries[QueryIdx].FromClause = "detvte As d LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)";

                _Filter.PreciseTableToUse("magasin", "entvte");
                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // Deferred payments. The store number appears a second time at column 6 so that
                // the handler can look up its currency symbol.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "m.rg",
                    "m.valeurdevise",
                    "m.date_dif",
                    "e.no_magasin"
                    );

                Queries[QueryIdx].FromClause =
                    "modreg AS m LEFT JOIN reglement AS r ON(r.no_reglement = m.no_reglement) LEFT JOIN ligvte AS l ON(m.no_ligvte = l.no_ligvte) " +
                    "LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte)";

                Queries[QueryIdx].AddOrderByField("m.date_dif");

                // The period is applied to the deferral date here, with the possibly
                // Monday-adjusted start, instead of through the filter.
                Queries[QueryIdx].WhereClause = string.Format("m.date_dif >= '{0}' AND m.date_dif <= '{1}'", StringSQL.FormatSQLDate(Date_debut), StringSQL.FormatSQLDate(DateFin));

                _Filter.PreciseTableToUse("Date.Vte", "**aucunetable**"); //On bloque l'utilisation des autres dates
                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // Float and cash deposit per currency for each header. The currency name comes
                // from the monnaies table.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "COALESCE(gc.fondcaisse, 0)",
                    "COALESCE(gc.remiseespece, 0)",
                    "gc.no_monnaies",
                    "mo.nom"
                    );

                Queries[QueryIdx].FromClause =
                    "gestioncaisse AS gc LEFT JOIN entvte AS e ON(gc.no_entvte = e.no_entvte) LEFT JOIN magasin AS ma ON(ma.no_magasin = e.no_magasin) " +
                    "LEFT JOIN monnaies AS mo ON(gc.no_monnaies = mo.no_monnaies)";

                Queries[QueryIdx].AddOrderByField("gc.no_monnaies");

                // Undoes the date restriction set for query 3 before restricting the filter to the
                // store and header tables again.
                _Filter.ResetPreciseTableToUse();
                _Filter.PreciseTableToUse("magasin", "entvte");
                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // Starting from entvte with LEFT JOINs yields a row for headers without a blind
                // deposit too. Those rows carry a null payment number, and the handler skips them.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "COALESCE(ra.Montant, 0)",
                    "r.libellecourt",
                    "r.no_reglement"
                    );

                Queries[QueryIdx].FromClause =
                    "entvte AS e LEFT JOIN remiseaveugle AS ra ON(e.no_entvte = ra.no_entvte) " +
                    "LEFT JOIN reglement AS r ON(r.no_reglement = ra.no_reglement)";

                Queries[QueryIdx].AddOrderByField("r.libelle");

                // Queries 5 to 10 make no further PreciseTableToUse or ResetPreciseTableToUse
                // call, so they run with the table settings given for query 4.
                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // The handler reads columns 0 to 10 by position, and column 10 supplies the
                // currency number stored in the payment entry.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "m.rg",
                    "m.valeurdevise",
                    "m.date_dif",
                    "r.libellecourt",
                    "r.flag",
                    "m.no_reglement",
                    "l.no_ligvte",
                    "COALESCE(UPPER(r.no_monnaies))",
                    "''"
                    );

                // The gestioncaisse join needs both the store's currency and the same header.
                Queries[QueryIdx].FromClause =
                    "modreg As m LEFT JOIN reglement AS r ON(r.no_reglement = m.no_reglement) LEFT JOIN ligvte AS l ON(m.no_ligvte = l.no_ligvte) " +
                    "LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) " +
                    "LEFT JOIN magasin AS ma ON(ma.no_magasin = e.no_magasin) " +
                    "LEFT JOIN gestioncaisse AS gc ON(ma.no_monnaies = gc.no_monnaies AND e.no_entvte = gc.no_entvte)";

                // Ordering by sale line puts all payment rows of one line next to each other. The
                // cash sign tracking in the handler compares each row only with the row before it.
                Queries[QueryIdx].AddOrderByField("l.no_ligvte");

                // A row is kept unless its line has typevente 1 and its payment kind is cash. Both
                // conditions must hold for a row to be excluded.
                Queries[QueryIdx].SecondWhereClause = string.Format("l.typevente <> {0} or (r.flag & {1}) <> {2} ", 1, (int)ComportementReglement.fMask, (int)ComportementReglement.fEspeces);

                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // One row per sale header with its float and bank deposit. Ordering by header
                // number decides which header's values are assigned last.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "COALESCE(gc.fondcaisse, 0)",
                    "COALESCE(gc.remiseespece, 0)"
                    );

                Queries[QueryIdx].FromClause =
                    "entvte AS e LEFT JOIN magasin AS ma ON(ma.no_magasin = e.no_magasin) " +
                    "LEFT JOIN gestioncaisse AS gc ON(ma.no_monnaies = gc.no_monnaies AND e.no_entvte = gc.no_entvte)";

                Queries[QueryIdx].AddOrderByField("e.no_entvte");

                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx++].FiltersClause = _Filter.SQLFilter;

                // Visitor counter rows per date and store, with a direction code and a count.
                // There is no register column.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(cp.date)",
                    "cp.no_magasin",
                    "cp.sens",
                    "cp.passage"
                    );

                // The join with entvte on date and store lets the sales filter apply. A counter
                // row can come back once per matching header.
                Queries[QueryIdx].FromClause = "compterpassage AS cp LEFT JOIN entvte AS e ON(cp.date = e.date_vte AND cp.no_magasin = e.no_magasin)";

                Queries[QueryIdx].AddOrderByField("cp.date");
                _Filter.FilterQuery(Queries[QueryIdx].Query);

                // Same as the blocks above, with the increment on its own line.
                Queries[QueryIdx].FiltersClause = _Filter.SQLFilter;
                QueryIdx++;

                // Defective items grouped by the item code, or the sub-family code when the item
                // has none.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "COALESCE(d.code, sf.code_rfs)",
                    "SUM(d.qt_vte)",
                    "SUM(d.pvt)");

                Queries[QueryIdx].FromClause = 
                    "detvte As d LEFT JOIN ligvte AS l ON (d.no_ligvte = l.no_ligvte) " +
                    "LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) " +
                    "LEFT JOIN sous_famille AS sf ON(sf.no_sous_famille = d.no_sous_famille)";

                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx].FiltersClause = _Filter.SQLFilter;
                // The fixed condition is ANDed after the filter clause, which is wrapped in
                // parentheses so that an OR inside it cannot take in the new term. For example,
                // filter "a OR b" gives "(a OR b) AND d.defectueux = true", and an empty filter
                // gives the condition alone.
                if (Queries[QueryIdx].FiltersClause != "")
                {
                    Queries[QueryIdx].FiltersClause = "(" + Queries[QueryIdx].FiltersClause + ") AND ";
                }
                Queries[QueryIdx].FiltersClause += "d.defectueux = true";
                QueryIdx++;

                // Vouchers linked to a payment row, with the voucher type and code deciding where
                // the handler files them.
                Queries[QueryIdx].AddSelectField(
                    "UPPER(e.date_vte)",
                    "e.no_magasin",
                    "e.caisse",
                    "b.Montant",
                    "b.type_bon",
                    "c.code",
                    "b.date_emis"
                    );

                Queries[QueryIdx].FromClause =
                    "bon AS b LEFT JOIN modreg As m ON(b.no_modreg = m.no_modreg) " +
                    "LEFT JOIN reglement AS r ON(r.no_reglement = m.no_reglement) LEFT JOIN ligvte AS l ON(m.no_ligvte = l.no_ligvte) " +
                    "LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) LEFT JOIN code As c ON(b.no_code = c.no_code)";

                Queries[QueryIdx].AddOrderByField("l.no_ligvte");

                _Filter.FilterQuery(Queries[QueryIdx].Query);
                Queries[QueryIdx].FiltersClause = _Filter.SQLFilter;
                if (Queries[QueryIdx].FiltersClause != "")
                {
                    Queries[QueryIdx].FiltersClause = "(" + Queries[QueryIdx].FiltersClause + ") AND ";
                }
                // Keeps only vouchers whose payment amount is negative, using the same
                // parenthesised AND pattern as the defective-item query.
                Queries[QueryIdx].FiltersClause += "m.rg < 0";
                QueryIdx++;

                // The handler is attached before Execute, so every result set goes to
                // Read_DatasTraitment while the lock is still held.
                SQLDirectReader Reader = new SQLDirectReader(Lieur, Queries);

                Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(Read_DatasTraitment);
                Reader.Execute(LoadTraitment);
            }
        }

        /// <summary>
        /// Finds or creates the detail page for one row. The first time a known store is seen, it
        /// is also registered in Totalisation.Magasins, even when details are off. It returns null
        /// for an unknown store or when doDetails is false, and callers then add only to
        /// Totalisation or use it instead.
        /// </summary>
        private PageResult GetPageResult(DateTime date, string no_magasin, int no_caisse)
        {
            if (!this._Magasins.ContainsKey(no_magasin)) return null;

            DateMagCaisseIndex key = new DateMagCaisseIndex();

            key.date = date;
            key.no_magasin = no_magasin;
            key.no_caisse = Convert.ToInt32(no_caisse);

            // This registration happens before the doDetails check, so the totals list every store
            // that has data whether or not detail pages are built.
            if (!Totalisation.Magasins.ContainsKey(no_magasin))
            {
                Totalisation.Magasins.Add(no_magasin, _Magasins[no_magasin]);
            }

            if (!this.doDetails)
            {
                return null;
            }

            if (Details.ContainsKey(key))
            {
                return Details[key];
            }

            PageResult R = new PageResult();
            // A new page lists only its own store.
            R.Magasins.Add(no_magasin, this._Magasins[no_magasin]);

            Details.Add(key, R);

            return R;
        }

        /// <summary>
        /// Returns every detail page for a date and store across all registers, and none when there
        /// are no pages, for example with doDetails off. It only finds pages that earlier handlers
        /// created; it never creates one.
        /// </summary>
        private PageResult[] GetPageResults(DateTime date, string no_magasin)
        {
            List<PageResult> LR = new List<PageResult>();

            foreach (KeyValuePair<DateMagCaisseIndex, PageResult> Entry in Details)
            {
                if (Entry.Key.date == date && Entry.Key.no_magasin == no_magasin)
                {
                    LR.Add(Entry.Value);
                }
            }

            return LR.ToArray();
        }

        /// <summary>
        /// Dispatches each result set by query UID. Every loop calls CancelCheck once per row so
        /// that a cancelled load can stop between rows.
        /// </summary>
        private void Read_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            switch (SqlDataResult.Query.UID)
            {
                // Rebuilds the store table. Each row's main and double currency info is kept with
                // the store.
                case 0:
                    {
                        string PreviousMag = "";

                        _Magasins.Clear();

                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();

                            // Only the last row's value remains in NomMonnaies after the loop.
                            NomMonnaies = FormatString.Style(SqlDataResult.DataReader.GetString(0));
                            FormatString.Style(SqlDataResult.DataReader.GetString(1));
                            string _NomMonnaies2 = FormatString.Style(SqlDataResult.DataReader.GetString(2));
                            string _Symbole2 = FormatString.Style(SqlDataResult.DataReader.GetString(3));
                            string _NoMonnaies = FormatString.Style(SqlDataResult.DataReader.GetString(4));
                            string _No_Double_Monnaie = FormatString.Style(SqlDataResult.DataReader.GetString(5));

                            int FieldIndex = 6;

                            // Builds the store's display name from the four columns that start at
                            // FieldIndex.
                            string mag = ProcedureFormatage.PMagasin(_UserParams, null, SqlDataResult.DataReader.GetValue(FieldIndex), SqlDataResult.DataReader.GetValue(FieldIndex + 1), SqlDataResult.DataReader.GetValue(FieldIndex + 2), SqlDataResult.DataReader.GetValue(FieldIndex + 3));

                            string no_magasin = SqlDataResult.DataReader.GetString(FieldIndex + 4);

                            // A repeated store is caught twice: the name check skips consecutive
                            // repeats, and ContainsKey guards against the same number coming back
                            // later.
                            if (mag != PreviousMag)
                            {
                                if (!_Magasins.ContainsKey(no_magasin))
                                {
                                    _Magasins.Add(no_magasin, new InfoMagasin(mag, _NomMonnaies2, _Symbole2, _NoMonnaies, _No_Double_Monnaie));
                                }

                                PreviousMag = mag;
                            }
                        }
                    }
                    break;

                // Ticket counts: the line count is added to the totals and to the page.
                case 1:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        PageResult R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));

                        //Calcul du nombre de tickets
                        int Qte = SqlDataResult.DataReader.GetInt32(3);

                        Totalisation.NbDebits += Qte;
                        // Overwritten on each row, so the totals keep the end-of-day flag and
                        // control value of the last row read.
                        Totalisation.FinDeJournee = SqlDataResult.DataReader.GetBoolean(4);
                        Totalisation.Controle = SqlDataResult.DataReader.GetString(5);

                        if (R != null)
                        {
                            R.NbDebits += Qte;
                            R.FinDeJournee = SqlDataResult.DataReader.GetBoolean(4);
                            R.Controle = SqlDataResult.DataReader.GetString(5);
                        }
                    }
                    break;

                // Article sales. The discount amount is sent by sale status, and the line total
                // goes to sales or returns by the sign of the quantity.
                case 2:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        PageResult R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));

                        StatutVte produit_sattut = (StatutVte)SqlDataResult.DataReader.GetInt32(7);
                        int produit_Qte = SqlDataResult.DataReader.GetInt32(3);

                        decimal TotalSoldes = 0, TotalPromo = 0, remisecaisse = 0;

                        // Only one of the three discount totals gets column 4. Any other status
                        // contributes no discount.
                        switch (produit_sattut)
                        {
                            case StatutVte.Solde: TotalSoldes = SqlDataResult.DataReader.GetDecimal(4); break;
                            case StatutVte.Promo: TotalPromo = SqlDataResult.DataReader.GetDecimal(4); break;
                            case StatutVte.Caisse: remisecaisse = SqlDataResult.DataReader.GetDecimal(4); break;
                        }

                        decimal TotalVtes = SqlDataResult.DataReader.GetDecimal(5);

                        // A zero quantity counts as a sale.
                        if (produit_Qte >= 0)
                        {
                            Totalisation.QteVte += produit_Qte;
                            Totalisation.TotalVtes += TotalVtes;

                            if (R != null)
                            {
                                R.QteVte += produit_Qte;
                                R.TotalVtes += TotalVtes;
                            }
                        }
                        else
                        {
                            // Returned quantities are added as they come, so QteRet holds a
                            // negative number. For example, rows of -2 and -1 give QteRet = -3.
                            Totalisation.QteRet += produit_Qte;
                            Totalisation.TotalRetours += TotalVtes;

                            if (R != null)
                            {
                                R.QteRet += produit_Qte;
                                R.TotalRetours += TotalVtes;
                            }
                        }

                        Totalisation.totalRemiseCaisse += remisecaisse;
                        if (R != null) R.totalRemiseCaisse += remisecaisse;

                        Totalisation.TotalSoldes += TotalSoldes;
                        if (R != null) R.TotalSoldes += TotalSoldes;

                        Totalisation.TotalPromo += TotalPromo;
                        if (R != null) R.TotalPromo += TotalPromo;
                    }
                    break;

                // Deferred payments: one dated settlement per row, added to the totals and to the
                // page.
                case 3:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        PageResult R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));

                        decimal rgdif_Montant = SqlDataResult.DataReader.GetDecimal(3);
                        decimal rgdif_Devise = SqlDataResult.DataReader.GetDecimal(4);
                        DateTime rgdif_DateRGDIF = SqlDataResult.DataReader.GetDateTime(5);
                        string mon_magasin = SqlDataResult.DataReader.GetString(6);

                        // Uses the symbol of the store from column 6. This lookup expects that
                        // store to be in the table built by query 0.
                        InfoMagasin m = this._Magasins[mon_magasin];

                        Totalisation.ListeRGDIF.Add(new InfoRemiseBanque(rgdif_Montant, rgdif_Devise, rgdif_DateRGDIF, m.Symbole2));

                        if (R != null) R.ListeRGDIF.Add(new InfoRemiseBanque(rgdif_Montant, rgdif_Devise, rgdif_DateRGDIF, m.Symbole2));
                    }
                    break;

                // Float and deposit per currency.
                case 4:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        string nomonnaies = SqlDataResult.DataReader.GetString(5);

                        // Rows whose currency number comes back null are skipped. This happens
                        // when the header has no matching float entry.
                        if (nomonnaies != null)
                        {
                            PageResult R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));

                            Totalisation.UpdateGestionCaisse(nomonnaies, SqlDataResult.DataReader.GetString(6), SqlDataResult.DataReader.GetDecimal(3), SqlDataResult.DataReader.GetDecimal(4));
                            if (R != null)
                            {
                                R.UpdateGestionCaisse(nomonnaies, SqlDataResult.DataReader.GetString(6), SqlDataResult.DataReader.GetDecimal(3), SqlDataResult.DataReader.GetDecimal(4));
                            }
                        }
                    }
                    break;

                // Blind deposits, summed by payment number.
                case 5:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        string no_reglement = SqlDataResult.DataReader.GetString(5);

                        // Rows with a null payment number come from headers that have no blind
                        // deposit, and they are skipped.
                        if (no_reglement != null)
                        {
                            PageResult R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));

                            Totalisation.UpdateRemiseAveugle(no_reglement, SqlDataResult.DataReader.GetDecimal(3), SqlDataResult.DataReader.GetString(4));
                            if (R != null)
                            {
                                R.UpdateRemiseAveugle(no_reglement, SqlDataResult.DataReader.GetDecimal(3), SqlDataResult.DataReader.GetString(4));
                            }
                        }
                    }
                    break;

                // Payments. Each row is processed in up to two passes: pass 0 always works on
                // Totalisation, and pass 1 works on the detail page when doDetails is on and the
                // store is known.
                case 6:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        PageResult R = Totalisation;

                        decimal reg_Montant = SqlDataResult.DataReader.GetDecimal(3);
                        decimal reg_Devise = SqlDataResult.DataReader.GetDecimal(4);
                        DateTime reg_DateRegle = SqlDataResult.DataReader.GetDateTime(5);
                        string reg_Libelle = SqlDataResult.DataReader.GetString(6);
                        ComportementReglement reg_Flags = (ComportementReglement)SqlDataResult.DataReader.GetInt32(7);
                        string reg_NoReglement = SqlDataResult.DataReader.GetString(8);
                        string reg_no_mag = SqlDataResult.DataReader.GetString(1);
                        string reg_no_lignevte = SqlDataResult.DataReader.GetString(9);
                        string nomonnaies = SqlDataResult.DataReader.GetString(10);
                        InfoMagasin m = this._Magasins[reg_no_mag];

                        // The same body runs for the totals and then for the page, so each keeps
                        // its own sign-tracking state and payment entries.
                        for (int PagePass = 0; PagePass < 2; PagePass++)
                        {
                            if (PagePass > 0)
                            {
                                if (doDetails)
                                {
                                    R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));
                                    if (R == null)
                                    {
                                        break;
                                    }
                                }
                                else break;
                            }

                            //Traitement spécial pour les RGDIF
                            if ((reg_Flags & ComportementReglement.fMask) == (ComportementReglement.fAdditionElt | ComportementReglement.fRbRemise) && UserParams.Comportement.RbRemise)
                            {
                                // For an RbRemise payment, when the activation date falls inside
                                // the report period, the period must be a single day. For example,
                                // activation on the 10th with a period from the 1st to the 31st
                                // throws, while a period from the 10th to the 10th passes.
                                if (UserParams.Comportement.DateDActivation.Date >= this.DateDeb.Date && UserParams.Comportement.DateDActivation.Date <= this.DateFin.Date)
                                {
                                    if (this.DateFin.Date != this.DateDeb.Date)
                                    {
                                        throw new UEG_Exception((int)ERR_Values.typeErrors.RB_DATE_INCORRECTE); //Paramétrage période des ventes inactive
                                    }
                                }
                            }

                            // Rows flagged fRiseEspeceAveugle add nothing to any total here.
                            if ((reg_Flags & ComportementReglement.fRiseEspeceAveugle) == 0)
                            {
                                // A row counts as a cash discount when it has the fRemiseEspece
                                // flag. An RbRemise payment also counts when the feature is on and
                                // the activation date is on or before the start of the period.
                                if ((reg_Flags & ComportementReglement.fRemiseEspece) == ComportementReglement.fRemiseEspece
                                    || ((reg_Flags & ComportementReglement.fMask) == (ComportementReglement.fAdditionElt | ComportementReglement.fRbRemise) && UserParams.Comportement.RbRemise && UserParams.Comportement.DateDActivation.Date <= this.DateDeb.Date))
                                {
                                    //Remise caisse : déduite des ventes ou des retours
                                    R.totalRemiseCaisse += reg_Montant;

                                    // A positive discount reduces sales. A negative one is
                                    // subtracted from returns: an amount of -5 raises TotalRetours
                                    // by 5.
                                    if (reg_Montant >= 0)
                                    {
                                        R.TotalVtes -= reg_Montant;
                                    }
                                    else
                                    {
                                        R.TotalRetours -= reg_Montant;
                                    }
                                }
                                else
                                {
                                    // Register fees are only summed. They get no payment entry and
                                    // no settlement line.
                                    if ((reg_Flags & ComportementReglement.fMask) == ComportementReglement.fFraisCaisse)
                                    {
                                        R.totalFraisDeCaisse += reg_Montant;
                                    }
                                    else
                                    {
                                        InfoReglement InfoRglt;

                                        //En devise eclateé... il faut faire une différenciation entre le pays d'origine et la monnaie de compte
                                        if ((reg_Flags & ComportementReglement.fPaysOrigine) != 0)
                                        {
                                            // The entry is split by second currency, so the same
                                            // payment number paid in two currencies gives separate
                                            // entries, for example "12-Euro" and "12-Dollar". Its
                                            // currency number is the store's double currency.
                                            string index = reg_NoReglement + "-" + m.NomMonnaies2;

                                            if (!R.Reglements.ContainsKey(index))
                                            {
                                                InfoRglt = new InfoReglement(reg_Libelle, reg_Flags, m.NomMonnaies2, m.No_Double_Monnaie);

                                                R.Reglements.Add(index, InfoRglt);

                                                // listeMonnaie collects each distinct
                                                // second-currency name once.
                                                if (R.listeMonnaie.IndexOf(m.NomMonnaies2) < 0) R.listeMonnaie.Add(m.NomMonnaies2);
                                            }
                                            else
                                            {
                                                InfoRglt = (InfoReglement)R.Reglements[index];
                                            }
                                        }
                                        else
                                        {
                                            // Without the split flag, entries are keyed by payment
                                            // number alone. The currency number is the one from
                                            // the payment row.
                                            if (!R.Reglements.ContainsKey(reg_NoReglement))
                                            {
                                                InfoRglt = new InfoReglement(reg_Libelle, reg_Flags, m.NomMonnaies2, nomonnaies);

                                                R.Reglements.Add(reg_NoReglement, InfoRglt);
                                            }
                                            else
                                            {
                                                InfoRglt = (InfoReglement)R.Reglements[reg_NoReglement];
                                            }
                                        }

                                        // The amount and the currency value are summed for every
                                        // row whatever its sign. The signs only affect the
                                        // counters below.
                                        InfoRglt.Montant += reg_Montant;
                                        InfoRglt.Devise += reg_Devise;

                                        // A further cash row on the same sale line updates the
                                        // line's net balance instead of being counted again.
                                        if (R.oldno_ligvte == reg_no_lignevte && (reg_Flags & ComportementReglement.fMask) == ComportementReglement.fEspeces)
                                        {
                                            // Undoes the count made for the previous balance
                                            // before adding this row. For example, +50 then -20 on
                                            // one line: the first row sets EnPlus to 1, and the
                                            // second brings it to 0 and then back to 1 for the net
                                            // +30.
                                            if (R.especedebit > 0)
                                            {
                                                InfoRglt.EnPlus--;
                                            }
                                            else if (R.especedebit < 0)
                                            {
                                                InfoRglt.EnMoins++;
                                            }

                                            // When the net becomes negative, as with +20 then -50,
                                            // the line ends with EnPlus back to 0 and EnMoins at
                                            // -1.
                                            R.especedebit += reg_Montant;

                                            if (R.especedebit > 0)
                                            {
                                                InfoRglt.EnPlus++;
                                            }
                                            else if (R.especedebit < 0)
                                            {
                                                InfoRglt.EnMoins--;
                                            }
                                        }
                                        else
                                        {
                                            // Any other row starts a new running cash balance,
                                            // from its amount for a cash row, from zero otherwise.
                                            // oldno_ligvte and especedebit live on each
                                            // PageResult, so totals and detail pages track their
                                            // own sequence.
                                            R.especedebit = (reg_Flags & ComportementReglement.fMask) == ComportementReglement.fEspeces ? reg_Montant : 0;

                                            // A zero amount changes neither counter.
                                            if (reg_Montant > 0)
                                            {
                                                InfoRglt.EnPlus++;
                                            }
                                            else if (reg_Montant < 0)
                                            {
                                                InfoRglt.EnMoins--;
                                            }
                                        }

                                        // Recorded for every counted row, cash or not, so a
                                        // non-cash row between two cash rows of the same line
                                        // restarts tracking.
                                        R.oldno_ligvte = reg_no_lignevte;

                                        // Card, cheque and cash rows each also produce a dated
                                        // line in their own list. Other payment kinds appear only
                                        // in Reglements.
                                        if ((reg_Flags & ComportementReglement.fMask) == ComportementReglement.fCarte)
                                        {
                                            R.listeCarte.Add(new InfoRemiseBanque(reg_Montant, reg_Devise, reg_DateRegle, m.Symbole2));
                                        }
                                        else if ((reg_Flags & ComportementReglement.fMask) == ComportementReglement.fCheque)
                                        {
                                            R.listeCheque.Add(new InfoRemiseBanque(reg_Montant, reg_Devise, reg_DateRegle, m.Symbole2));
                                        }
                                        else if ((reg_Flags & ComportementReglement.fMask) == ComportementReglement.fEspeces)
                                        {
                                            R.listeEs.Add(new InfoRemiseBanque(reg_Montant, reg_Devise, reg_DateRegle, m.Symbole2));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Recomputed after every payment row has been read, so totalEspece reflects
                    // the complete Reglements of the totals and of each page.
                    Totalisation.Totalize();
                    foreach (PageResult R in Details.Values)
                    {
                        R.Totalize();
                    }
                    break;

                // Header float and bank deposit. The same two passes as for payments: the totals,
                // then the page.
                case 7:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        PageResult R = Totalisation;

                        string reg_no_mag = SqlDataResult.DataReader.GetString(1);
                        InfoMagasin m = this._Magasins[reg_no_mag];

                        for (int PagePass = 0; PagePass < 2; PagePass++)
                        {
                            if (PagePass > 0)
                            {
                                if (doDetails)
                                {
                                    R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));
                                    if (R == null)
                                    {
                                        break;
                                    }
                                }
                                else break;
                            }

                            // These are assigned, not summed. Totalisation ends with the values of
                            // the last header row read, and each page with those of its last
                            // header.
                            R.fontCaisse = SqlDataResult.DataReader.GetDecimal(3);
                            R.remiseBanque = SqlDataResult.DataReader.GetDecimal(4);
                        }
                    }
                    // totalEspece does not change here, because Totalize only reads Reglements,
                    // which this query leaves as it is.
                    Totalisation.Totalize();
                    foreach (PageResult R in Details.Values)
                    {
                        R.Totalize();
                    }
                    break;

                // Visitor counts. They go to the totals and to every register page of the same
                // date and store.
                case 8:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        // The counter has no register, so it goes to all existing pages of that
                        // date and store and never creates a new one.
                        PageResult[] prts = GetPageResults(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1));

                        int cptPrts_Sens = SqlDataResult.DataReader.GetInt32(2);
                        int cptPrts_Nb = SqlDataResult.DataReader.GetInt32(3);

                        // Only direction codes 0 and 1 are counted. Rows with any other code are
                        // read and ignored.
                        if (cptPrts_Sens == 0 || cptPrts_Sens == 1)
                        {
                            Totalisation.totalPassages += cptPrts_Nb;
                        }

                        foreach (PageResult R in prts)
                        {
                            if (cptPrts_Sens == 0 || cptPrts_Sens == 1)
                            {
                                R.totalPassages += cptPrts_Nb;
                            }
                        }
                    }
                    break;

                // Defective items. Each row goes to one place only: its detail page when one is
                // returned, otherwise the totals.
                case 9:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        PageResult R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));
                        // With doDetails on and a known store, the row goes to the page alone, so
                        // Totalisation receives defective items only for rows that got no page.
                        if (R == null) R = this.Totalisation;

                        PageResult.Defectueux def = new PageResult.Defectueux();

                        // A missing code becomes empty before trimming, so Trim never runs on
                        // null.
                        def.Code = SqlDataResult.DataReader.GetString(3); if (def.Code == null) def.Code = "";
                        def.Code = def.Code.Trim();
                        def.Nombre = SqlDataResult.DataReader.GetInt32(4);
                        def.Amount = SqlDataResult.DataReader.GetDecimal(5);

                        R.NombreDefectueux += def.Nombre;
                        R.ListDefectueux.Add(def);
                    }
                    break;

                // Vouchers. Like defective items, a row goes to its detail page when there is one,
                // otherwise to the totals.
                case 10:
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();

                        PageResult R = GetPageResult(StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(0)), SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetInt32(2));
                        // The totals receive a voucher only when GetPageResult returns null for
                        // its row.
                        if (R == null) R = this.Totalisation;

                        PageResult.Emission eml = new PageResult.Emission();

                        eml.Code = SqlDataResult.DataReader.GetString(5).Trim();
                        eml.Montant = SqlDataResult.DataReader.GetDecimal(3);
                        eml.Date = SqlDataResult.DataReader.GetDateTime(6);

                        // Only credit notes, customer deposits and customer down payments are
                        // kept. A voucher of any other type is read and dropped.
                        switch ((TType_Bon)SqlDataResult.DataReader.GetInt32(4))
                        {
                            case TType_Bon.ebAvoir:
                                R.ListAvoir.Add(eml);
                                break;

                            case TType_Bon.ebAcompte_Client:
                                R.ListAcompte.Add(eml);
                                break;

                            case TType_Bon.ebArrhes_Client:
                                R.ListArrhes.Add(eml);
                                break;
                        }
                    }
                    break;
            }
        }
    }
}

/*
 * Turns a managed report's levels, columns and sort keys, all given as catalogue UIDs, into one
 * SQL query and streams its rows into a DataSet. Compute rebuilds LevelsDesc and ColumnsDesc and
 * asks Expression for each element's SQL text. Expression also collects the tables that text
 * needs, so From can build the joins once every expression is known. Filters set through
 * SetFilters add the WHERE clause. The sort keys come first in ORDER BY, then the level
 * expressions. OnBuild sends the base report's build through Compute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Filters;
using IOLicence;
using LoadResources;
using ManagedReports.Elements;
using ManagedReports.Params;
using ManagedReports.QueryComputer;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using VReport.Configuration;
using VReport.Constantes;
using VReport.ReportDatas;

namespace ManagedReports
{
    /// <summary>
    /// Édition gérée : ses niveaux et colonnes (Parametres) sont des éléments du catalogue. Compute
    /// fait une requête SELECT niveaux, colonnes FROM (les tables que nomment les éléments, jointes
    /// depuis la table principale) WHERE filtres ORDER BY tri, niveaux ; chaque ligne lue va au
    /// jeu de données que fournit CreateDataSet (un DataSet sinon).
    /// </summary>
    internal class ManagedReport : VReport.VReport
    {
        /// <summary>
        /// When a handler returns null, Compute returns null without running the query.
        /// </summary>
        public delegate DataSet CreateDataSetHandler(ProgressTraitment Traitment, ISqlConnectionsPool DbLinker, VReport.VReport ParentReport, CultureInfo RenderCulture);

        /// <summary>Arguments du calcul : culture du rendu (la courante si null), journal des requêtes.</summary>
        public class MngReportArgs
        {
            public readonly CultureInfo RenderCulture;
            /// <summary>
            /// When set, receives the complete SQL text just before it runs.
            /// </summary>
            public QueryPlanDebugger Debugger;

            public MngReportArgs(CultureInfo RenderCulture)
            {
                this.RenderCulture = RenderCulture;
            }
        }

        /// <summary>Tables principales, dans l'ordre où l'une d'elles mène la requête.</summary>
        private static readonly string[] _Racines = { "detmvt", "detcde", "mvtdet", "soldeprix", "mailingmembre", "membre", "article" };

        /// <summary>Jointure de chaque table : la table dont elle dépend et la condition.</summary>
        private static readonly Dictionary<string, string[]> _Jointures = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "critmod", new[] { "article", "critmod.no_critmod = article.no_critmod" } },
            { "libtaille", new[] { "article", "libtaille.no_libtaille = article.no_libtaille" } },
            { "magasin", new[] { "article", "magasin.no_magasin = article.no_magasin" } },
            { "modele", new[] { "critmod", "modele.no_modele = critmod.no_modele" } },
            { "collection", new[] { "critmod", "collection.no_collection = critmod.no_collection" } },
            { "niveau1", new[] { "critmod", "niveau1.no_niveau1 = critmod.no_niveau1" } },
            { "niveau2", new[] { "critmod", "niveau2.no_niveau2 = critmod.no_niveau2" } },
            { "niveau3", new[] { "critmod", "niveau3.no_niveau3 = critmod.no_niveau3" } },
            { "niveau4", new[] { "critmod", "niveau4.no_niveau4 = critmod.no_niveau4" } },
            { "marque", new[] { "modele", "marque.no_marque = modele.no_marque" } },
            { "sous_famille", new[] { "modele", "sous_famille.no_sous_famille = modele.no_sous_famille" } },
            { "categorie1", new[] { "modele", "categorie1.no_categorie1 = modele.no_categorie1" } },
            { "categorie2", new[] { "modele", "categorie2.no_categorie2 = modele.no_categorie2" } },
            { "categorie3", new[] { "modele", "categorie3.no_categorie3 = modele.no_categorie3" } },
            { "categorie4", new[] { "modele", "categorie4.no_categorie4 = modele.no_categorie4" } },
            { "grille_taille", new[] { "libtaille", "grille_taille.no_grille_taille = libtaille.no_grille_taille" } },
            { "mvtlig", new[] { "mvtdet", "mvtlig.no_mvtlig = mvtdet.no_mvtlig" } },
            { "mvtmagasin", new[] { "mvtlig", "mvtmagasin.no_mvtmagasin = mvtlig.no_mvtmagasin" } },
            { "ligmvt", new[] { "detmvt", "ligmvt.no_ligmvt = detmvt.no_ligmvt" } },
            { "entmvt", new[] { "ligmvt", "entmvt.no_entmvt = ligmvt.no_entmvt" } },
            { "ligcde", new[] { "detcde", "ligcde.no_ligcde = detcde.no_ligcde" } },
            { "entcde", new[] { "ligcde", "entcde.no_entcde = ligcde.no_entcde" } },
            { "soldemagasin", new[] { "soldeprix", "soldemagasin.no_soldemagasin = soldeprix.no_soldemagasin" } },
            { "mailing", new[] { "mailingmembre", "mailing.no_mailing = mailingmembre.no_mailing" } },
        };

        /// <summary>
        /// Used when Compute is given no traitment.
        /// </summary>
        private readonly ProgressTraitment _Traitment;
        private readonly ISqlConnectionsPool _Pool;
        private readonly Rights _Rights;
        /// <summary>
        /// Stays null until SetFilters is called, and the query then gets no WHERE clause.
        /// </summary>
        private FilterComponent _Filters;

        public readonly EMElementLibrary Library;
        public readonly EMEditionParams Parametres = new EMEditionParams();
        /// <summary>Les éditions gérées lisent ici toujours les tables elles-mêmes.</summary>
        public bool UseSolidView;
        /// <summary>Les colonnes monétaires se lisent sans le droit que nomme leur élément.</summary>
        public bool MoneyChecksByPass;
        /// <summary>Les filtres sont montrés avec l'édition.</summary>
        public bool PublishFilters = true;

        /// <summary>
        /// Like any C# event with a return value, a multicast subscription yields only the last
        /// handler's DataSet.
        /// </summary>
        public event CreateDataSetHandler CreateDataSet;

        public ManagedReport(ProgressTraitment Traitment, ISqlConnectionsPool Pool, IParamsValues UserParams, Rights Rights, EMElementLibrary Library)
            : base(UserParams)
        {
            _Traitment = Traitment;
            _Pool = Pool;
            _Rights = Rights;
            this.Library = Library;
        }

        public void SetFilters(FilterComponent Filters)
        {
            _Filters = Filters;
        }

        private bool Autorise(EMElement e)
        {
            // Checked in this order: no named right, no rights object, all rights, a money element
            // while MoneyChecksByPass is set, and only then the lookup of the named right.
            return string.IsNullOrEmpty(e.NeededRight) || _Rights == null || _Rights.IsAll || (MoneyChecksByPass && e.Type == ElementFieldType.Money) || _Rights[CSTRights.FromName(e.NeededRight)];
        }

        /// <summary>
        /// Only the first SqlFields entry counts.
        /// </summary>
        private string Expression(string UID, List<string> Tables)
        {
            EMElement e = Library[UID];
            // Unknown, empty or unauthorised elements become the literal NULL, so the column stays
            // in place and its values come back empty.
            if (e == null || e.SqlFields.Count == 0 || string.IsNullOrEmpty(e.SqlFields[0].Expression) || !Autorise(e)) return "NULL";
            // Tables arrive lower-cased from NeededTables and are added once each, in first-use
            // order: levels, then columns, then sort keys.
            foreach (string t in e.SqlFields[0].NeededTables)
                if (!Tables.Contains(t)) Tables.Add(t);
            return e.SqlFields[0].Expression;
        }

        /// <summary>Clause FROM : la table principale puis chaque table nommée, jointe par ses parentes.</summary>
        private static string From(List<string> Tables)
        {
            // The root is the first _Racines entry found in Tables, in array order, or article
            // when none is present. With tables detcde and critmod, detcde leads because detmvt is
            // absent.
            string racine = _Racines.FirstOrDefault(Tables.Contains) ?? "article";
            List<string> jointes = new List<string> { racine };
            List<string> sql = new List<string> { racine };
            Action<string> joindre = null;
            // Recursion joins a table's parent before the table itself, so each ON clause refers
            // to a table already in FROM. The jointes list stops duplicates and also stops the
            // climb at the root.
            joindre = delegate(string t)
            {
                if (jointes.Contains(t)) return;
                string[] j;
                // Article has no _Jointures entry. It links to whichever root leads, and when
                // article is itself the root the check above returns first.
                if (t == "article") j = new[] { racine, "article.no_article = " + racine + ".no_article" };
                else if (!_Jointures.TryGetValue(t, out j))
                    throw new InvalidOperationException(LoadPack.StringFormat("Aucune jointure connue pour la table {0}", t));
                // Example with Tables = [marque]: the root is article, and the climb goes marque,
                // modele, critmod, article. That gives article LEFT JOIN critmod LEFT JOIN modele
                // LEFT JOIN marque. A table missing from _Jointures throws
                // InvalidOperationException.
                joindre(j[0]);
                jointes.Add(t);
                sql.Add("LEFT JOIN " + t + " ON (" + j[1] + ")");
            };
            foreach (string t in Tables) joindre(t);
            return string.Join(" ", sql);
        }

        protected override DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
        {
            // No debugger and no stats. The query runs on the pool given to the constructor.
            return Compute(BuildTraitment, new MngReportArgs(RenderCulture), null);
        }

        public DataSet Compute(ProgressTraitment Traitment, MngReportArgs Args, ProgressStats Stats)
        {
            CultureInfo culture = Args.RenderCulture ?? LoadPack.CurrentCulture;
            Traitment = Traitment ?? _Traitment;
            // Cleared so that a second Compute does not append to the previous descriptors.
            LevelsDesc.Clear();
            ColumnsDesc.Clear();
            List<string> tables = new List<string>();
            List<string> select = new List<string>();
            foreach (EMEditionLevel l in Parametres.Levels)
            {
                EMElement e = Library[l.UID_Element];
                // Order equals the position in the SELECT list. Levels take indexes 0 to n-1 and
                // columns follow, which matches the value arrays passed to AddData.
                LevelParameter lp = new LevelParameter { UID = l.UID_Element, Order = LevelsDesc.Count, LibRequest = e == null ? "" : e.LibRequest ?? "" };
                if (e != null) { lp.Type = e.Type; lp.Title[culture] = e.Title[culture]; }
                LevelsDesc.Add(lp);
                select.Add(Expression(l.UID_Element, tables));
            }
            foreach (EMEditionColumn c in Parametres.Columns)
            {
                EMElement e = Library[c.UID_Element];
                // A NotRelevant column is still selected and read, only hidden.
                ColumnParameter cp = new ColumnParameter { UID = c.UID_Element, Order = ColumnsDesc.Count, ClearZeros = c.ClearZeros, Visible = c.Relevance == DataRelevance.Relevant };
                if (e != null) { cp.Type = e.Type; cp.Title[culture] = e.Title[culture]; }
                ColumnsDesc.Add(cp);
                // Avec un élément de libellé, la colonne lit le libellé de la valeur.
                select.Add(!string.IsNullOrEmpty(c.UID_LibRetriever) && Library[c.UID_LibRetriever] != null ? Expression(c.UID_LibRetriever, tables) : Expression(c.UID_Element, tables));
            }
            // Sort keys that resolve to NULL are skipped, since ordering by a constant has no
            // effect.
            List<string> tri = new List<string>();
            if (Parametres.SortUID != null)
                foreach (DataSetSorter.Descriptor d in Parametres.SortUID)
                {
                    string e = Expression(d.Field, tables);
                    if (e != "NULL") tri.Add(e + (d.Order == ReportSortOrder.Descending ? " DESC" : ""));
                }
            // Levels follow the explicit keys. With SortUID [X descending] and levels A, B this
            // gives ORDER BY x DESC, a, b, where NULL levels are left out.
            tri.AddRange(select.Take(Parametres.Levels.Count).Where(s => s != "NULL"));
            // From runs only after every Expression call, so the table list is complete.
            string sql = "SELECT " + string.Join(", ", select) + " FROM " + From(tables);
            if (_Filters != null)
            {
                // SQLFilter is read only after FilterQuery has been given the query text. An empty
                // filter adds no WHERE.
                _Filters.FilterQuery(sql);
                if (_Filters.SQLFilter != "") sql += " WHERE " + _Filters.SQLFilter;
            }
            if (tri.Count > 0) sql += " ORDER BY " + string.Join(", ", tri);
            if (Args.Debugger != null) Args.Debugger.Log(sql);

            // The DataSet is created before the query runs, so the handler sees this report and
            // the culture chosen above.
            DataSet ds = CreateDataSet != null ? CreateDataSet(Traitment, _Pool, this, culture) : new DataSet(Traitment, _Pool, this, culture);
            // Returns before any SQL is executed.
            if (ds == null) return null;
            SQLDirectReader reader = new SQLDirectReader(_Pool, sql);
            reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Result)
            {
                // Every row is read in turn. CancelCheck runs before each one, so a cancelled
                // traitment stops between rows.
                while (Result.DataReader.Read())
                {
                    Reader.CancelCheck();
                    // A new array for each row, sized to the field count, which is levels plus
                    // columns.
                    object[] ligne = new object[Result.DataReader.FieldCount];
                    Result.DataReader.GetValues(ligne);
                    ds.AddData(ligne);
                }
            };
            // The traitment passed here is the one chosen above, which falls back to the
            // constructor's when Compute got null.
            reader.Execute(Traitment);
            return ds;
        }
    }
}

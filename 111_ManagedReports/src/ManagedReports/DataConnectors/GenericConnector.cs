/*
 * Base for data connectors. Init stores a description and binds each field to an element: the
 * field's custom SQL element first, otherwise the library entry named by the part of its UID
 * before "/". Sort binds sort fields the same way and installs them in the description. Derived
 * classes produce the rows in FetchDatas. GetFieldDataDefinitionFor wraps a field with its element
 * and, when the element has a label query, a LibWrapper; the resulting definition reads a row's
 * value by the field's full UID and formats it. AutoFilters holds the values for {{Name}}
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ManagedReports.Elements;
using RepGestionBase;
using RepMetier;
using VReport.Constantes;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// Connecteur de données : reçoit une description (Init), rattache chaque champ à son élément,
    /// lit les lignes (FetchDatas) et donne, par champ, la lecture de ses valeurs.
    /// </summary>
    public abstract class GenericConnector
    {
        /// <summary>
        /// Never null after the constructor, which falls back to an empty library.
        /// </summary>
        protected readonly EMElementLibrary Library;
        protected ConnectorDesc Desc;
        /// <summary>
        /// Names are matched case-insensitively, and setting a name again replaces its value.
        /// </summary>
        protected readonly Dictionary<string, string> AutoFilters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        protected GenericConnector(EMElementLibrary Library)
        {
            this.Library = Library ?? new EMElementLibrary();
        }

        /// <summary>
        /// Sort writes into Desc, so Init must run before Sort or any query building.
        /// </summary>
        public virtual void Init(ConnectorDesc Desc)
        {
            this.Desc = Desc;
            // Null entries are skipped, and fields that already have an element keep it.
            foreach (ConnectorDesc.Field f in Desc.Fields)
                if (f != null && f.Element == null)
                    f.Element = f.CustomElement ?? Library[f.ElementUID];
            if (Desc.SortBy != null) Sort(Library, Desc.SortBy);
        }

        /// <summary>Valeur de la balise {{Nom}} des conditions des requêtes.</summary>
        public void SetAutoFilterData(string Nom, string Valeur)
        {
            AutoFilters[Nom] = Valeur;
        }

        /// <summary>Trie les lignes sur ces éléments (rattachés au catalogue donné).</summary>
        public void Sort(EMElementLibrary Library, ConnectorDesc.SortingField[] SortBy)
        {
            // A null Library argument falls back to the connector's own catalogue. Sort fields
            // that are already bound keep their element.
            foreach (ConnectorDesc.SortingField s in SortBy)
                if (s.Element == null) s.Element = s.CustomElement ?? (Library ?? this.Library)[s.ElementUID];
            // Replaces the description's sort list, so queries built afterwards order by these
            // fields.
            Desc.SortBy = SortBy;
        }

        public abstract IEnumerable<MetierData> FetchDatas(ContexteMetier Ctx);

        public FieldDataDefinition GetFieldDataDefinitionFor(ConnectorDesc.Field Field)
        {
            // Same precedence as Init, so a field that Init did not bind is resolved here.
            EMElement e = Field.Element ?? Field.CustomElement ?? Library[Field.ElementUID];
            // Each call builds its own LibWrapper, so label caches are not shared between
            // definitions.
            return new FieldDataDefinition(Field, e, e != null && !string.IsNullOrEmpty(e.LibRequest) ? new LibWrapper(e.LibRequest) : null);
        }

        /// <summary>
        /// Libellés des valeurs d'un élément : LibRequest (SELECT clé, code, libellé) lue une fois,
        /// après les remplacements Remplaces.
        /// </summary>
        public class LibWrapper
        {
            public readonly string LibRequest;
            public List<SqlConnector.ChampsRemplacement> Remplaces;
            /// <summary>
            /// Null until the first Libelle call fills it.
            /// </summary>
            private Dictionary<string, string> _Libelles;

            public LibWrapper(string LibRequest)
            {
                this.LibRequest = LibRequest;
            }

            public string Libelle(ContexteMetier Ctx, object Valeur)
            {
                // The label query runs only on the first call. Later calls only look up the
                // dictionary, and an empty result still caches an empty dictionary.
                if (_Libelles == null)
                {
                    var libs = new Dictionary<string, string>();
                    Ctx.SQLReader(SqlConnector.ChampsRemplacement.Appliquer(Remplaces, LibRequest), delegate(RepGestionSQL.SQLReaderResult r)
                    {
                        // Takes the third column when the query has at least three, otherwise the
                        // last one. A two-column query (key, label) uses column 1, and a
                        // one-column query uses the key itself as the label.
                        int col = Math.Min(2, r.DataReader.FieldCount - 1);
                        // Keys are converted with the invariant culture, like the lookup value
                        // below, so numeric keys match whatever the user culture. A repeated key
                        // keeps its last row.
                        libs[Convert.ToString(r.DataReader.GetValue(0), CultureInfo.InvariantCulture)] = Convert.ToString(r.DataReader.GetValue(col));
                    });
                    // The cache is assigned only after the read completes, so a failed read leaves
                    // it null and the next call tries again.
                    _Libelles = libs;
                }
                string lib;
                // A value missing from the query falls back to its own text.
                return _Libelles.TryGetValue(Convert.ToString(Valeur, CultureInfo.InvariantCulture), out lib) ? lib : Convert.ToString(Valeur);
            }
        }

        /// <summary>
        /// Lecture d'un champ sur les lignes : valeur brute, ou valeur mise en forme (libellé de
        /// LibWrapper, sinon selon le type de l'élément). DetailedData liste les sous-clés d'un
        /// champ détaillé ; null pour un champ simple.
        /// </summary>
        public class FieldDataDefinition
        {
            public readonly ConnectorDesc.Field OriginalDefinition;
            public readonly EMElement Element;
            public readonly LibWrapper LibWrapper;
            /// <summary>
            /// Not set here; it stays null for a simple field.
            /// </summary>
            public IEnumerable<object> DetailedData;

            public FieldDataDefinition(ConnectorDesc.Field OriginalDefinition, EMElement Element, LibWrapper LibWrapper)
            {
                this.OriginalDefinition = OriginalDefinition;
                this.Element = Element;
                this.LibWrapper = LibWrapper;
            }

            public object GetRawData(ContexteMetier Ctx, MetierData Data, object SubDataKey)
            {
                object v;
                ConnectorData d = Data as ConnectorData;
                // Reads the row by the field's full UID, including any "/n" suffix, not by
                // ElementUID. A missing key, a DBNull value or a row of another type gives null.
                return d != null && d.Values.TryGetValue(OriginalDefinition.UID, out v) && !(v is DBNull) ? v : null;
            }

            public string GetFormatedData(ContexteMetier Ctx, MetierData Data, object SubDataKey)
            {
                object v = GetRawData(Ctx, Data, SubDataKey);
                if (v == null) return "";
                if (LibWrapper != null) return LibWrapper.Libelle(Ctx, v);
                // Uses the user's profile culture when there is one, otherwise the current
                // culture.
                CultureInfo c = Ctx.UserParam != null && Ctx.UserParam.ProfilCulture != null ? Ctx.UserParam.ProfilCulture : CultureInfo.CurrentCulture;
                // A field without an element takes the default branch.
                switch (Element == null ? ElementFieldType.ftDef : Element.Type)
                {
                    // For example, 1234.5 gives "1,234.50" in en-US.
                    case ElementFieldType.ftCurrency: return Convert.ToDecimal(v).ToString("N2", c);
                    case ElementFieldType.Date: return Convert.ToDateTime(v).ToString("d", c);
                    case ElementFieldType.DateTime: return Convert.ToDateTime(v).ToString("g", c);
                    case ElementFieldType.Time: return Convert.ToDateTime(v).ToString("t", c);
                    default: return Convert.ToString(v, c);
                }
            }
        }
    }
}

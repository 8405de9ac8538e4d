using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml;
using Filters.Extractor;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace Filters
{
    /// <summary>
    /// Filtre de données de l'utilisateur changé en condition SQL. Deux jeux de filtres par catégorie
    /// (Magasin, Caisse, Date.Vte, ...) : celui de la session (XML du profil, imposé) et celui de la
    /// demande (XMLFilter). FilterQuery reçoit la clause FROM de la requête (ou la requête) ; SQLFilter
    /// rend alors la condition (sans WHERE, "" sans filtre) sur les tables qu'elle nomme.
    /// </summary>
    public abstract class FilterComponent : Component
    {
        private static readonly Regex _Tables = new Regex(
            @"(?:\bFROM|\bJOIN|,)\s+(?:ONLY\s+)?([A-Za-z_]\w*)(?:\s+(?:AS\s+)?(?!(?:ON|USING|LEFT|RIGHT|INNER|FULL|OUTER|CROSS|NATURAL|JOIN|WHERE|GROUP|ORDER|HAVING|LIMIT|UNION)\b)([A-Za-z_]\w*))?",
            RegexOptions.IgnoreCase);
        private static readonly Regex _Fin = new Regex(@"\b(?:WHERE|GROUP\s+BY|ORDER\s+BY|HAVING|LIMIT)\b", RegexOptions.IgnoreCase);

        private readonly Dictionary<string, FilterCategory> _Categories = new Dictionary<string, FilterCategory>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Filter> _Session = new Dictionary<string, Filter>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Filter> _Filtres = new Dictionary<string, Filter>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _TablesPrecises = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _Impossibles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _Alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Filters.Extractor.Filters.QuarantineState _Quarantaine = Filters.Extractor.Filters.QuarantineState.Exclude;
        private string _SQLFilter;

        public ISqlConnectionsPool Pool;
        public IParamsValues Params;

        protected FilterComponent(ISqlConnectionsPool Pool, IParamsValues Params, string XMLSession)
        {
            this.Pool = Pool;
            this.Params = Params;
            foreach (FilterCategory c in FilterCategory.Standard) _Categories[c.Name] = c;
            Lire(XMLSession, _Session);
        }

        /// <summary>Filtres de la demande, par catégorie.</summary>
        public Dictionary<string, Filter> RAWFilter { get { return _Filtres; } }

        /// <summary>Filtres de la demande en XML ; l'affecter remplace ces filtres.</summary>
        [DefaultValue("")]
        public string XMLFilter
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                XmlElement racine = (XmlElement)doc.AppendChild(doc.CreateElement("Filtres"));
                foreach (Filter f in _Filtres.Values)
                {
                    XmlElement e = (XmlElement)racine.AppendChild(doc.CreateElement("Filtre"));
                    e.SetAttribute("Nom", f.Name);
                    f.Write(e);
                }
                return doc.OuterXml;
            }
            set
            {
                Lire(value, _Filtres);
                Invalidate();
            }
        }

        private void Lire(string Xml, Dictionary<string, Filter> Filtres)
        {
            Filtres.Clear();
            if (string.IsNullOrWhiteSpace(Xml)) return;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Xml);
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("Filtre"))
            {
                Filter f = Nouveau(e.GetAttribute("Nom"));
                f.Read(e);
                Filtres[f.Name] = f;
            }
        }

        private Filter Nouveau(string Name)
        {
            FilterCategory c;
            if (_Categories.TryGetValue(Name, out c) && c.IsDate) return new DateFilter(Name);
            return new Filter(Name);
        }

        /// <summary>Filtre de la demande pour la catégorie, créé au besoin.</summary>
        private Filter Obtenir(string Name)
        {
            Filter f;
            if (!_Filtres.TryGetValue(Name, out f)) _Filtres[Name] = f = Nouveau(Name);
            Invalidate();
            return f;
        }

        /// <summary>Filtre de la demande pour la catégorie (null s'il n'y en a pas).</summary>
        public Filter GetRawFilter(string Name)
        {
            Filter f;
            return _Filtres.TryGetValue(Name, out f) ? f : null;
        }

        public DateFilter GetRawDateFilter(string Name)
        {
            return GetRawFilter(Name) as DateFilter;
        }

        public void IncludeAll(string Name) { Obtenir(Name).IncludeAll(); }
        public void ExcludeAll(string Name) { Obtenir(Name).ExcludeAll(); }
        public void Include(string Name, string Valeur) { Obtenir(Name).Include(Valeur); }
        public void Exclude(string Name, string Valeur) { Obtenir(Name).Exclude(Valeur); }

        /// <summary>Ajoute les catégories calculées (soldes en cours, dates des soldes).</summary>
        public void AddBuiltinCategories()
        {
            foreach (FilterCategory c in FilterCategory.Builtin) _Categories[c.Name] = c;
            Invalidate();
        }

        /// <summary>Ces catégories ne passent jamais dans la condition SQL.</summary>
        public void AddImpossibleExtraction(IEnumerable<string> Names)
        {
            foreach (string n in Names) _Impossibles.Add(n);
            Invalidate();
        }

        /// <summary>La catégorie ne se lit que sur cette table (une table absente la bloque).</summary>
        public void PreciseTableToUse(string Name, string Table)
        {
            _TablesPrecises[Name] = Table;
            Invalidate();
        }

        public void ResetPreciseTableToUse()
        {
            _TablesPrecises.Clear();
            Invalidate();
        }

        public Filters.Extractor.Filters.QuarantineState IncludeQuarantineDatas
        {
            get { return _Quarantaine; }
            set { _Quarantaine = value; Invalidate(); }
        }

        /// <summary>La condition sera recalculée à la prochaine lecture de SQLFilter.</summary>
        public void Invalidate()
        {
            _SQLFilter = null;
        }

        /// <summary>Relève les tables (et leurs alias) de la clause FROM de la requête.</summary>
        public void FilterQuery(string Query)
        {
            Dictionary<string, string> alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Query = Query ?? "";
            Match from = Regex.Match(Query, @"\bFROM\b", RegexOptions.IgnoreCase);
            if (from.Success)
            {
                string clause = Query.Substring(from.Index);
                Match fin = _Fin.Match(clause);
                if (fin.Success) clause = clause.Substring(0, fin.Index);
                foreach (Match m in _Tables.Matches(clause))
                {
                    string table = m.Groups[1].Value.ToLowerInvariant();
                    if (!alias.ContainsKey(table))
                        alias[table] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value;
                }
            }
            _Alias = alias;
            Invalidate();
        }

        /// <summary>Catégories qui portent sur une table de la dernière requête.</summary>
        public List<FilterCategory> CategoriesDeLaRequete()
        {
            List<FilterCategory> r = new List<FilterCategory>();
            foreach (FilterCategory c in _Categories.Values)
                if (!_Impossibles.Contains(c.Name) && Array.Exists(c.Champs, tc => _Alias.ContainsKey(tc.Key)))
                    r.Add(c);
            return r;
        }

        /// <summary>Condition SQL des filtres sur les tables de la dernière requête ("" : aucune).</summary>
        public string SQLFilter
        {
            get { return _SQLFilter ?? (_SQLFilter = Calcule()); }
        }

        private string Calcule()
        {
            List<string> conditions = new List<string>();
            List<string> tables = new List<string>();
            foreach (Dictionary<string, Filter> jeu in new[] { _Session, _Filtres })
                foreach (Filter f in jeu.Values)
                {
                    FilterCategory c;
                    if (!f.HaveActiveFilter() || _Impossibles.Contains(f.Name) || !_Categories.TryGetValue(f.Name, out c)) continue;
                    string precise;
                    _TablesPrecises.TryGetValue(f.Name, out precise);
                    foreach (KeyValuePair<string, string> tc in c.Champs)
                    {
                        string alias;
                        if ((precise != null && !tc.Key.Equals(precise, StringComparison.OrdinalIgnoreCase)) || !_Alias.TryGetValue(tc.Key, out alias)) continue;
                        string sql = f.GetSQL(string.Format(tc.Value, alias));
                        if (sql != "" && !conditions.Contains(sql)) conditions.Add(sql);
                        if (!tables.Contains(tc.Key)) tables.Add(tc.Key);
                        break;
                    }
                }
            if (conditions.Count > 0 && _Quarantaine != Filters.Extractor.Filters.QuarantineState.Include)
                foreach (string t in tables)
                    if (FilterCategory.TablesQuarantaine.Contains(t))
                        conditions.Add(string.Format(_Quarantaine == Filters.Extractor.Filters.QuarantineState.Only
                            ? "COALESCE({0}.quarantaine, 0) <> 0" : "COALESCE({0}.quarantaine, 0) = 0", _Alias[t]));
            return string.Join(" AND ", conditions);
        }

        /// <summary>
        /// Filtre des ventes : jours DateDeb à DateFin, caisses CaisseDeb à CaisseFin (toutes si
        /// TouteCaisse), magasins Mags (tous si null ou vide), sous le filtre de session de l'utilisateur.
        /// </summary>
        public static FilterComponent CreateForEntvte(ISqlConnectionsPool Lieur, IParamsValues UserParams, DateTime DateDeb, DateTime DateFin,
            bool TouteCaisse, int CaisseDeb, int CaisseFin, IEnumerable<string> Mags)
        {
            UserFilterComponent f = new UserFilterComponent(Lieur, UserParams, UserParams == null ? "" : UserParams.XmlFilter);
            f.ExcludeAll("Date.Vte");
            f.GetRawDateFilter("Date.Vte").Date.DefinirDates(DateDeb.Date, DateFin.Date);
            if (!TouteCaisse)
            {
                f.ExcludeAll("Caisse");
                for (int c = CaisseDeb; c <= CaisseFin; c++) f.Include("Caisse", c.ToString());
            }
            if (Mags != null && new List<string>(Mags).Count > 0)
            {
                f.ExcludeAll("Magasin");
                foreach (string m in Mags) f.Include("Magasin", m);
            }
            return f;
        }
    }
}

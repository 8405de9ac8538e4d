/*
 * Keeps declared categories, parameters and dependencies in memory, with one shared instance in
 * Global. Parameter keys ignore case, while category keys are matched exactly. Adding an existing
 * key replaces its entry. IsActive tests a key's dependency rows against a values source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Le jeu des paramètres déclarés (par les plugins, SetParamsList) : catégories, paramètres et
    /// dépendances. Une clé déclarée deux fois garde la dernière déclaration.
    /// </summary>
    public class ParamsSet
    {
        private readonly Dictionary<string, ParamCategory> _Categories = new Dictionary<string, ParamCategory>();
        private readonly Dictionary<string, Param> _Params = new Dictionary<string, Param>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Dependencies are a plain list, so adding one twice keeps both rows.
        /// </summary>
        private readonly List<ParamDependency> _Dependencies = new List<ParamDependency>();

        /// <summary>Le jeu de l'application.</summary>
        public static readonly ParamsSet Global = new ParamsSet();

        public void AddCategory(ParamCategory Category) { _Categories[Category.Key] = Category; }
        public void AddParam(Param Param) { _Params[Param.Key] = Param; }
        public void AddDependency(ParamDependency Dependency) { _Dependencies.Add(Dependency); }

        public Param this[string Key]
        {
            // A null key returns null instead of throwing.
            get { Param p; return Key != null && _Params.TryGetValue(Key, out p) ? p : null; }
        }

        public IEnumerable<ParamCategory> Categories { get { return _Categories.Values.OrderBy(c => c.Order); } }
        public IEnumerable<Param> Params { get { return _Params.Values; } }

        public IEnumerable<ParamCategory> SubCategories(string Parent)
        {
            // Parent is matched as an exact, case-sensitive string.
            return _Categories.Values.Where(c => c.Parent == Parent).OrderBy(c => c.Order);
        }

        public IEnumerable<Param> ParamsOf(string Category)
        {
            return _Params.Values.Where(p => p.Category == Category).OrderBy(p => p.Order);
        }

        /// <summary>Vrai si toutes les dépendances de Key sont remplies par Values.</summary>
        public bool IsActive(string Key, IParamsValues Values)
        {
            // A key with no dependency row is active, because All on an empty sequence is true.
            // object.Equals needs the same boxed type, so an int 1 does not equal a long 1.
            return _Dependencies.Where(d => string.Equals(d.Key, Key, StringComparison.OrdinalIgnoreCase))
                                .All(d => Equals(Values.GetValue(d.DependOn), d.Value));
        }
    }
}

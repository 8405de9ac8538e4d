using System;
using IOLicence;

namespace PlugIns
{
    /// <summary>
    /// Tâche planifiée offerte par un plug-in : le type de la tâche, le nom ("type, assemblage")
    /// du type de ses options et sa catégorie ("Import - Export/...").
    /// </summary>
    public class PluginCronTache : PluginEntry
    {
        private readonly string _ArgsTypeName;
        private readonly string _Category;

        public PluginCronTache(string Title, Type Tache, string ArgsTypeName, string Category, params CSTRights[] Rights)
            : base(Title, Title, "", Tache, Rights)
        {
            _ArgsTypeName = ArgsTypeName ?? "";
            _Category = Category ?? "";
        }

        public PluginCronTache(string Title, Type Tache, string ArgsTypeName, params CSTRights[] Rights)
            : this(Title, Tache, ArgsTypeName, "", Rights)
        {
        }

        public string ArgsTypeName { get { return _ArgsTypeName; } }
        public string Category { get { return _Category; } }

        /// <summary>
        /// Crée une instance de la tâche, que le planificateur exécute.
        /// </summary>
        public override object Launch(object Param)
        {
            return CreateCallEntry();
        }
    }
}

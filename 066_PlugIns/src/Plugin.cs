using System;
using IOLicence;
using TemplateObjet.ParamsControl;

namespace PlugIns
{
    /// <summary>
    /// Base des plug-ins : chaque classe dérivée est trouvée et initialisée par le PluginManager,
    /// qui publie ses points d'entrée.
    /// </summary>
    public abstract class Plugin
    {
        private PluginEntry[] _Entries;
        private ParamsSet _Params;
        private IParamsValues _ParamsValues;

        /// <summary>
        /// Nom générique du plug-in.
        /// </summary>
        protected abstract string GetName();

        /// <summary>
        /// Points d'entrée du plug-in.
        /// </summary>
        protected abstract PluginEntry[] GetEntries();

        /// <summary>
        /// Ordre du plug-in parmi les autres (croissant).
        /// </summary>
        protected virtual int GetPriority()
        {
            return 1000;
        }

        /// <summary>
        /// Spécifique de licence dont le plug-in a besoin ("" : aucun).
        /// </summary>
        protected virtual string GetSpecificsNeed()
        {
            return "";
        }

        /// <summary>
        /// Options de licence dont le plug-in a besoin (toutes).
        /// </summary>
        protected virtual IOLicenceOptions[] GetLicenceNeed()
        {
            return new IOLicenceOptions[0];
        }

        /// <summary>
        /// Faux si le plug-in n'a de sens qu'avec plusieurs boutiques.
        /// </summary>
        protected virtual bool PluginMonoBoutique()
        {
            return true;
        }

        /// <summary>
        /// Reçoit la liste des paramètres du plug-in : elle appartient au plug-in,
        /// les dérivés y ajoutent les leurs.
        /// </summary>
        public virtual void SetParamsList(ParamsSet Params)
        {
            _Params = Params;
        }

        /// <summary>
        /// Reçoit les valeurs courantes des paramètres.
        /// </summary>
        public virtual void ApplyParams(IParamsValues ParamsValues)
        {
            _ParamsValues = ParamsValues;
        }

        /// <summary>
        /// Appelé une fois, quand le gestionnaire charge le plug-in et ses points d'entrée.
        /// </summary>
        protected virtual void OnInitialization()
        {
            Initialized = true;
        }

        public bool Initialized { get; private set; }
        public ParamsSet Params { get { return _Params; } }
        public IParamsValues ParamsValues { get { return _ParamsValues; } }

        public string Name { get { return GetName(); } }
        public int Priority { get { return GetPriority(); } }
        public string SpecificsNeed { get { return GetSpecificsNeed() ?? ""; } }
        public IOLicenceOptions[] LicenceNeed { get { return GetLicenceNeed() ?? new IOLicenceOptions[0]; } }
        public bool MonoBoutique { get { return PluginMonoBoutique(); } }

        /// <summary>
        /// Points d'entrée lus à l'initialisation.
        /// </summary>
        public PluginEntry[] Entries
        {
            get { return _Entries ?? new PluginEntry[0]; }
        }

        internal void Initialize()
        {
            _Entries = GetEntries() ?? new PluginEntry[0];
            foreach (PluginEntry e in _Entries)
                e.Owner = this;
            OnInitialization();
        }
    }
}

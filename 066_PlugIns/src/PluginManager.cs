using System;
using System.Collections.Generic;
using System.Reflection;
using IOLicence;
using TemplateObjet.ParamsControl;

namespace PlugIns
{
    /// <summary>
    /// Trouve toutes les classes Plugin du programme, les initialise et liste leurs points d'entrée.
    /// </summary>
    public class PluginManager
    {
        private static PluginManager _DefaultManager;
        private static readonly object _Lock = new object();
        private readonly List<Plugin> _Plugins = new List<Plugin>();

        /// <summary>
        /// Gestionnaire des plug-ins de tous les assemblages chargés, créé au premier appel.
        /// </summary>
        public static PluginManager DefaultManager
        {
            get
            {
                lock (_Lock)
                {
                    if (_DefaultManager == null)
                        _DefaultManager = new PluginManager(AppDomain.CurrentDomain.GetAssemblies());
                    return _DefaultManager;
                }
            }
        }

        /// <summary>
        /// Licence et droits de la session ouverte : ils filtrent les extensions des fenêtres.
        /// Posés par la connexion au service de réplication.
        /// </summary>
        public static IOLicence.IOLicence CurrentLicence { get; set; }
        public static Rights CurrentRights { get; set; }

        public PluginManager(params Assembly[] Assemblies)
        {
            foreach (Assembly a in Assemblies)
                foreach (Type t in GetTypes(a))
                    if (t != null && t.IsClass && !t.IsAbstract && typeof(Plugin).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                        _Plugins.Add((Plugin)Activator.CreateInstance(t));
            _Plugins.Sort((x, y) => x.Priority.CompareTo(y.Priority));
            foreach (Plugin p in _Plugins)
                p.Initialize();
        }

        private static Type[] GetTypes(Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types;
            }
        }

        /// <summary>
        /// Plug-ins chargés, par priorité croissante.
        /// </summary>
        public Plugin[] Plugins
        {
            get { return _Plugins.ToArray(); }
        }

        /// <summary>
        /// Liste de la licence qui nomme les spécifiques accordés.
        /// </summary>
        public const string ListeSpecifiques = "Specifiques";

        /// <summary>
        /// Vrai si la licence, en cours de validité, porte ce dont le plug-in a besoin : ses
        /// options, son spécifique (dans la liste Specifiques), et plusieurs boutiques s'il ne
        /// travaille pas en mono-boutique.
        /// </summary>
        public static bool IsLicensed(Plugin Plugin, IOLicence.IOLicence Licence)
        {
            if (Licence == null || Licence.IsExpired)
                return false;
            if (!Licence.ContainsAll(Plugin.LicenceNeed))
                return false;
            IOLicenceList specifiques = Licence.Lists.GetList(ListeSpecifiques);
            if (Plugin.SpecificsNeed != "" && (specifiques == null || !specifiques.Values.Contains(Plugin.SpecificsNeed)))
                return false;
            if (!Plugin.MonoBoutique && Licence.Magasins <= 1)
                return false;
            return true;
        }

        /// <summary>
        /// Tous les points d'entrée, sans filtre.
        /// </summary>
        public PluginEntry[] GetAllEntries()
        {
            List<PluginEntry> res = new List<PluginEntry>();
            foreach (Plugin p in _Plugins)
                res.AddRange(p.Entries);
            return res.ToArray();
        }

        /// <summary>
        /// Points d'entrée du type donné (ou dérivé) dont le plug-in est couvert par la licence.
        /// </summary>
        public PluginEntry[] GetEntriesByType(Type EntryType, IOLicence.IOLicence Licence)
        {
            List<PluginEntry> res = new List<PluginEntry>();
            foreach (Plugin p in _Plugins)
                if (IsLicensed(p, Licence))
                    foreach (PluginEntry e in p.Entries)
                        if (EntryType.IsInstanceOfType(e))
                            res.Add(e);
            return res.ToArray();
        }

        /// <summary>
        /// Points d'entrée du type donné couverts par la licence et permis par les droits de l'utilisateur.
        /// </summary>
        public PluginEntry[] GetEntriesByType(Type EntryType, IOLicence.IOLicence Licence, Rights UserRights)
        {
            return Array.FindAll(GetEntriesByType(EntryType, Licence), e => e.IsAllowed(UserRights));
        }

        /// <summary>
        /// Passe la liste des paramètres à chaque plug-in.
        /// </summary>
        public void SetParamsList(ParamsSet Params)
        {
            foreach (Plugin p in _Plugins)
                p.SetParamsList(Params);
        }

        /// <summary>
        /// Passe les valeurs des paramètres à chaque plug-in.
        /// </summary>
        public void ApplyParams(IParamsValues ParamsValues)
        {
            foreach (Plugin p in _Plugins)
                p.ApplyParams(ParamsValues);
        }
    }
}

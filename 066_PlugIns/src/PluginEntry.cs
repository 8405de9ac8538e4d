using System;
using IOLicence;

namespace PlugIns
{
    /// <summary>
    /// Point d'entrée d'un plug-in : un chemin de menu ("Niveau1|Niveau2|Libellé"), une icône,
    /// le type lancé et les droits qu'il faut avoir pour le voir.
    /// </summary>
    public abstract class PluginEntry
    {
        /// <summary>
        /// Séparateur des niveaux du chemin de menu.
        /// </summary>
        public const char Separateur = '|';

        private readonly string _Name;
        private string _Title;
        private readonly string _Icon;
        private readonly Type _CallEntry;
        private readonly CSTRights[] _Rights;
        private CustomInfosEventArgs _LastCustomInfos;

        public event PluginEntryAskNameDelegate ReloadTitle;

        #region infos personnalisées (pastille, compteur...)
        public class CustomInfosEventArgs : EventArgs
        {
            public string TextInfos = "";
        }
        public delegate void CustomInfosEventHandler(PluginEntry Source, CustomInfosEventArgs args);

        public event CustomInfosEventHandler CustomInfos;

        /// <summary>
        /// Publie des infos : elles sont gardées pour RepostCustomInfos.
        /// </summary>
        public void PostCustomInfos(CustomInfosEventArgs args)
        {
            _LastCustomInfos = args;
            CustomInfosEventHandler h = CustomInfos;
            if (h != null)
                h(this, args);
        }

        /// <summary>
        /// Republie les dernières infos (null si aucune n'a été publiée).
        /// </summary>
        public void RepostCustomInfos()
        {
            PostCustomInfos(_LastCustomInfos);
        }
        #endregion

        protected PluginEntry(string Name, string Title, string Icon, Type CallEntry, params CSTRights[] Rights)
        {
            _Name = Name ?? "";
            _Title = Title ?? "";
            _Icon = Icon ?? "";
            _CallEntry = CallEntry;
            _Rights = Rights ?? new CSTRights[0];
        }

        public string Name { get { return _Name; } }
        public string Icon { get { return _Icon; } }
        public Type CallEntry { get { return _CallEntry; } }
        public CSTRights[] Rights { get { return _Rights; } }

        /// <summary>
        /// Plug-in qui a déclaré ce point d'entrée.
        /// </summary>
        public Plugin Owner { get; internal set; }

        /// <summary>
        /// Chemin complet ; le dernier niveau est redemandé à ReloadTitle s'il est abonné.
        /// </summary>
        public string Title
        {
            get
            {
                PluginEntryAskNameDelegate h = ReloadTitle;
                if (h != null)
                {
                    string Libelle;
                    h(this, out Libelle);
                    int p = _Title.LastIndexOf(Separateur);
                    _Title = (p < 0 ? "" : _Title.Substring(0, p + 1)) + Libelle;
                }
                return _Title;
            }
        }

        /// <summary>
        /// Niveaux du chemin de menu, le dernier étant le libellé.
        /// </summary>
        public string[] Path
        {
            get { return Title.Split(Separateur); }
        }

        /// <summary>
        /// Vrai si les droits donnés contiennent tous ceux du point d'entrée.
        /// </summary>
        public bool IsAllowed(Rights UserRights)
        {
            if (_Rights.Length == 0)
                return true;
            return UserRights != null && UserRights.ContainsAll(_Rights);
        }

        /// <summary>
        /// Crée une instance du type lancé.
        /// </summary>
        protected object CreateCallEntry()
        {
            return Activator.CreateInstance(_CallEntry, true);
        }

        /// <summary>
        /// Lance le point d'entrée avec le paramètre donné et rend l'objet lancé.
        /// </summary>
        public abstract object Launch(object Param);
    }
}

using System;
using System.IO;
using System.Windows.Forms;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Parametre
{
    /// <summary>
    /// L'utilisateur connecté : ses paramètres (Params) et ses préférences de confort. La connexion
    /// pose ses valeurs par Connect ; avant, ce sont les valeurs par défaut des paramètres déclarés.
    /// </summary>
    public static class CurrentUser
    {
        private static ParamsValues _Params = new ParamsValues();
        private static UserConfort _ConfortParams;

        public static IParamsValues Params { get { return _Params; } }

        public static UserConfort ConfortParams
        {
            get
            {
                return _ConfortParams ?? (_ConfortParams = new UserConfort(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Magasin",
                    "confort-" + (string.IsNullOrEmpty(_Params.Username) ? "defaut" : _Params.Username) + ".txt")));
            }
        }

        /// <summary>Pose l'utilisateur connecté et ses valeurs.</summary>
        public static void Connect(ParamsValues Values)
        {
            _Params = Values ?? new ParamsValues();
            _ConfortParams = null;
        }

        /// <summary>La fenêtre active de l'utilisateur (propriétaire des fenêtres qu'on ouvre pour lui).</summary>
        public static Form GetCurrerAlias()
        {
            return Form.ActiveForm;
        }
    }

    /// <summary>Accès par Parametre.Parametre.CurrentUser : le même utilisateur connecté.</summary>
    public static class Parametre
    {
        public static readonly Utilisateur CurrentUser = new Utilisateur();
    }

    public class Utilisateur
    {
        public IParamsValues Params { get { return global::Parametre.CurrentUser.Params; } }
        public UserConfort ConfortParams { get { return global::Parametre.CurrentUser.ConfortParams; } }
    }
}

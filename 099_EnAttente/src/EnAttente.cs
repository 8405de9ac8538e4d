// ============================================================================================
// PROVISOIRE - À SUPPRIMER quand les vrais types arrivent sur main.
// Types possédés par une autre partie (core : TemplateObjet, Parametre), absents de main quand l'interface (branche ui) a été écrite. Seul ce dont
// l'interface a besoin pour compiler est ici, sous la forme la plus simple.
// ============================================================================================
namespace TemplateObjet.ParamsControl
{
    public class ParamsSet { }
    public interface IParamsValues { }
}

namespace TemplateObjet
{
    public class UserConfort { }
    public interface IUpdateIU { void UpdateIU(UserConfort UserConfort); }
    public interface IUserConfort { UserConfort UserConfort { get; } }
}

namespace Parametre
{
    public class Theme
    {
        public System.Drawing.Color ParamsCouleurfond1 = System.Drawing.SystemColors.Control, ParamsCouleurfond2 = System.Drawing.SystemColors.ControlDark,
            ParamsCouleurTextMenu = System.Drawing.SystemColors.MenuText, ParamsCouleurSelecteMenu = System.Drawing.SystemColors.Highlight,
            ParamsCouleurFondMenu = System.Drawing.SystemColors.Menu, ParamsCouleurBarMenu = System.Drawing.SystemColors.ControlDark,
            ParamsCouleurSaisie = System.Drawing.SystemColors.Window, ParamsCouleurText = System.Drawing.SystemColors.ControlText;
        public bool ParamsBar;
        public System.Drawing.Font ParamsFontMenu = System.Drawing.SystemFonts.MenuFont, ParamsFontFenetre = System.Drawing.SystemFonts.DefaultFont;
    }

    public class UParams
    {
        public readonly Theme Theme = new Theme();
    }

    public static class CurrentUser
    {
        public static readonly UParams Params = new UParams();
    }

    public static class Params
    {
        public static bool DesignMode;
    }
}

namespace RepCommon { internal class EnAttente { } }


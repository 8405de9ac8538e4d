// ============================================================================================
// PROVISOIRE - À SUPPRIMER quand les vrais types arrivent sur main.
// Types possédés par d'autres parties (core : TemplateObjet, LoadResources, Parametre ;
// net : IOLicence), absents de main quand l'interface (branche ui) a été écrite. Seul ce dont
// l'interface a besoin pour compiler est ici, sous la forme la plus simple.
// Les contrôles de licence et de droits REFUSENT tout : aucune option, aucun spécifique, aucun droit.
// ============================================================================================
namespace IOLicence
{
    public enum CSTRights { Retraitstock, Traitement, Lancement, CST_ALL }
    public enum IOLicenceOptions { CompteurPassage }

    public class Rights
    {
        public bool ContainsAll(params CSTRights[] Droits) { return false; }
    }

    public class IOLicence
    {
        public int Magasins { get { return 0; } }
        public bool HaveOption(IOLicenceOptions Option) { return false; }
        public bool HaveSpecific(string Specifique) { return false; }
    }
}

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
    public class SerializableXml<T> { }

    public class CancelException : System.Exception
    {
        public readonly bool ParUtilisateur;
        public CancelException(bool ParUtilisateur) : base("Traitement annulé") { this.ParUtilisateur = ParUtilisateur; }
    }

    public class ProgressStep
    {
        public string Title;
        public ProgressStep(string Title, string Description, bool Quantifiable) { this.Title = Title; }
    }

    public class ProgressStats
    {
        public delegate void ChangeGeneralProgressionEventHandler(ProgressStats Stats, int Percent);
        public event ChangeGeneralProgressionEventHandler ChangeGeneralProgression;
        private readonly System.Collections.Generic.List<ProgressStep> _Steps = new System.Collections.Generic.List<ProgressStep>();
        private int _Current;
        public int Count { get { return _Steps.Count; } }
        public int CurrentStep { get { return _Current; } }
        public ProgressStep this[int Index] { get { return _Steps[Index]; } }
        public int GeneralProgression { get { return _Steps.Count == 0 ? 0 : _Current * 100 / _Steps.Count; } }
        public void AddStep(ProgressStep Step) { _Steps.Add(Step); }
        public void ChangeToStep(int Index, long NbToDo)
        {
            _Current = Index;
            ChangeGeneralProgressionEventHandler h = ChangeGeneralProgression;
            if (h != null) h(this, GeneralProgression);
        }
    }

    public class ProgressTraitment
    {
        private volatile bool _Annule;
        public string Title;
        public object ContextData;
        public object ContextReturnData;
        public readonly ProgressStats Stats = new ProgressStats();
        public ProgressTraitment(object Logs, string Title) { this.Title = Title; }
        public bool Canceled { get { return _Annule; } }
        public virtual void UserCancel() { _Annule = true; }
        public virtual void CancelCheck() { if (_Annule) throw new CancelException(true); }
    }
}

namespace LoadResources
{
    public static class LoadPack
    {
        public static string Translate(string Texte) { return Texte; }
        public static string StringFormat(string Format, params object[] Args) { return string.Format(Format, Args); }
        public static System.Drawing.Image Images(string Nom) { return null; }
    }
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

namespace logger
{
    public class UEG_Error
    {
        public int IdErr;
        public object[] Args;
        public UEG_Error(int IdErr, params object[] Args) { this.IdErr = IdErr; this.Args = Args ?? new object[0]; }
        public string ErrorDescription { get { return string.Format("Erreur n°0x{0:X8}", IdErr); } }
    }
}

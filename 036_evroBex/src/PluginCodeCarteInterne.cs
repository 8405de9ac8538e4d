using norteRo;

namespace evroBex
{
    /// <summary>
    /// Reconnaissance des cartes pré-payées à la saisie d'un code (paramètres de QueVeuxTu.ParamsPlug nommés d'après
    /// cette classe) : un code qui commence par le code de reconnaissance d'un paramètre est l'article (mode critique)
    /// de ce paramètre ; le code saisi est gardé dans la RechercheCode portée par Tag.
    /// </summary>
    public class PluginCodeCarteInterne
    {
        public static QueVeuxTu.RetourArticle Recherche(string Code, QueVeuxTu.ParamPlugRecherche Param)
        {
            RechercheCode Rc = Param.Params as RechercheCode;
            if (Param.TypeName != typeof(PluginCodeCarteInterne).Name || Rc == null || Rc.RCode == "" || Code == null || !Code.StartsWith(Rc.RCode))
                return null;
            QueVeuxTu.RetourArticle Retour = new QueVeuxTu.RetourArticle();
            Retour.No_CritMod = Rc.No_CritMod;
            Retour.Code = Code;
            Retour.Tag = new RechercheCode { RCode = Code, No_CritMod = Rc.No_CritMod, No_CP_Param = Rc.No_CP_Param };
            return Retour;
        }
    }
}

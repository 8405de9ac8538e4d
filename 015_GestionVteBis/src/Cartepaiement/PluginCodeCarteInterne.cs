using System;
using System.Data;
using evroBex;
using norteRo;
using PlugIns;
using RepGestionSQL;

namespace GestionVteBis.Cartepaiement
{
    /// <summary>
    /// Reconnaissance des cartes pré-payées à la saisie d'un code (paramètres de QueVeuxTu.ParamsPlug nommés d'après
    /// cette classe) : un code qui commence par le code de reconnaissance d'un paramètre est l'article (mode critique)
    /// de ce paramètre ; le code saisi est gardé dans la RechercheCode portée par Tag.
    /// Lancé comme comportement de lecture de code (LectureCodeBarres.PluginLectureCode) quand la recherche ne trouve
    /// rien : chaque taille de l'article carte dans le magasin de la recherche (son prix est la valeur de la carte) est
    /// ajoutée aux informations de la recherche (environnement : le QueVeuxTu) ; plusieurs, le vendeur choisit.
    /// </summary>
    public class PluginCodeCarteInterne : IPluggable
    {
        public event EventHandler EvPlugIn;

        public void RunPlug(PluginEntry Options, object Param)
        {
            QueVeuxTu Source = ((PluginComportement.PluginComportementEnvironment)Param).Source as QueVeuxTu;
            if (Source != null)
                foreach (QueVeuxTu.ParamPlugRecherche Plug in Source.ParamsPlug)
                {
                    QueVeuxTu.RetourArticle Carte = Recherche(Source.ChampRecherche, Plug);
                    if (Carte == null) continue;
                    SQLDirectReader.Lire(LienSGBDM.SGBDM.ListeConnexions, null, "SELECT a.no_libtaille, COALESCE(lt.libelle, ''), COALESCE(a.stock, 0) FROM article AS a " +
                        "LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) WHERE a.no_magasin = @p0 AND a.no_critmod = @p1 ORDER BY a.pva",
                        delegate (IDataRecord Ligne)
                        {
                            QueVeuxTu.RetourArticle Taille = Recherche(Source.ChampRecherche, Plug);
                            Taille.No_LibTaille = Convert.ToInt64(Ligne.GetValue(0));
                            Taille.LibelleTaille = Convert.ToString(Ligne.GetValue(1));
                            Taille.Stock = Convert.ToInt32(Ligne.GetValue(2));
                            Source.Informations.Add(Taille);
                        }, Source.No_Magasin, Carte.No_CritMod.Value);
                    break;
                }
            if (EvPlugIn != null)
                EvPlugIn(this, EventArgs.Empty);
        }

        public static QueVeuxTu.RetourArticle Recherche(string Code, QueVeuxTu.ParamPlugRecherche Param)
        {
            RechercheCode Rc = Param.Params as RechercheCode;
            if (Param.TypeName != typeof(PluginCodeCarteInterne).Name || Rc == null || Rc.RCode == "" || Code == null || !Code.StartsWith(Rc.RCode))
                return null;
            QueVeuxTu.RetourArticle Retour = new QueVeuxTu.RetourArticle();
            Retour.TypeInformation = QueVeuxTu.TypeInformation.Article;
            Retour.No_CritMod = Rc.No_CritMod;
            Retour.Code = Code;
            Retour.Tag = new RechercheCode { RCode = Code, No_CritMod = Rc.No_CritMod, No_CP_Param = Rc.No_CP_Param };
            return Retour;
        }
    }
}

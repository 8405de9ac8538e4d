using System;
using TemplateObjet.ParamsControl;

namespace quaveZa
{
    /// <summary>
    /// Réglages de la vente au poste pour l'utilisateur connecté : OptionVente, les options lues dans ses
    /// paramètres (ParamsComportement.OptionVente) ; une journée de vente en garde une copie (Clone).
    /// </summary>
    public class ParamVente : ParamsOptionVente
    {
        private ParamVente(ParamsOptionVente Source) : base(Source) { }

        public static ParamVente OptionVente
        {
            get { return new ParamVente(Parametre.CurrentUser.Params.LocalComportement.OptionVente); }
        }

        /// <summary>Magasin du poste (celui du service de réplication connecté).</summary>
        public static string IdMagasin
        {
            get { return LienSGBDM.SGBDM.Replicateur.CurrentService.NoMagasin; }
        }

        /// <summary>Levé quand les claviers tactiles du poste changent : les écrans de vente les rechargent.</summary>
        public static event EventHandler ChangementDeClavier;
    }
}

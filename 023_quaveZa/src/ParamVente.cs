using TemplateObjet.ParamsControl;

namespace quaveZa
{
    /// <summary>
    /// Réglages de la vente au poste pour l'utilisateur connecté : OptionVente, les options lues dans ses
    /// paramètres (ParamsComportement.OptionVente).
    /// </summary>
    public static class ParamVente
    {
        public static ParamsOptionVente OptionVente
        {
            get { return Parametre.CurrentUser.Params.LocalComportement.OptionVente; }
        }
    }
}

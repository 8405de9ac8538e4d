using TemplateObjet.ParamsControl;

namespace InfosReaders
{
    /// <summary>
    /// Fiche lue en lecture seule (magasin, pays, monnaie, société...) : elle sait se présenter à l'utilisateur.
    /// </summary>
    public interface IInfosReader
    {
        string ToString(IParamsValues UserParam);
    }
}

using RepGestionBase;
using RepGestionBase.Utilitaire;

namespace mellaNia.Utilitaire
{
    /// <summary>
    /// Ce qu'un importateur demande à son environnement : ses options, un contexte métier pour lire et
    /// écrire, et le journal de l'importation.
    /// </summary>
    public interface IExtracteur
    {
        Common.OptionImp OptionImp { get; }
        ContexteMetier CreateContexteMetier();
        LogWriter LogWriter { get; }
    }
}

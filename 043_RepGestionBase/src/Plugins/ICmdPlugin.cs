using System.Data;
using System.Globalization;
using RepGestionBase.Replication;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// Commande d'extension lancée sur le serveur avec des arguments texte : NeedRights donne les droits qu'elle
    /// demande, Run l'exécute sur la connexion donnée et rend les numéros créés.
    /// </summary>
    public interface ICmdPlugin
    {
        string GetTraitmentName();
        IOLicence.CSTRights NeedRights();
        NoReturns Run(ProgressTraitment OperationTraitment, RepEnvironment Environment, IDbConnection SqlConnection, CultureInfo SlotCulture, params string[] Arg);
    }
}

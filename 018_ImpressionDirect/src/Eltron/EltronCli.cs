using Port;
namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Etiquettes clients (EltronEtiquettes) : le nom du client, son identifiant, le code de sa carte en code-barres ;
    /// une étiquette par client de l'OptionClients (donnees[0]).
    /// </summary>
    public class EltronCli : EltronEtiquettes
    {
        public override void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            // Le code imprimé est le premier code de la première carte du client.
            Imprime(ContexteMetier,
                "SELECT m.nom, m.prenom, m.ident, (SELECT c.code FROM carte AS ca JOIN codecarte AS cc ON (cc.no_carte = ca.no_carte) " +
                "JOIN code AS c ON (c.no_code = cc.no_code) WHERE ca.no_membre = m.no_membre ORDER BY ca.no_carte, c.no_code LIMIT 1) " +
                "FROM membre AS m WHERE m.no_membre = ANY(@membres) ORDER BY m.no_membre",
                r => new[] {
                    RepCommon.ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, r.GetString(0) ?? "", r.GetString(1) ?? ""),
                    (r.GetString(2) ?? "").Trim().ToUpper(),
                    r.GetString(3) ?? "" },
                "membres", ((OptionClients)donnees[0]).No_Membres.ToArray());
        }
    }
}

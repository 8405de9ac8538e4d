using LoadResources;
using Port;

namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Etiquettes de bons (EltronEtiquettes) : le genre et le montant du bon, son client, son code en code-barres ; une
    /// étiquette par bon de l'OptionBons (donnees[0]).
    /// </summary>
    public class EltronBon : EltronEtiquettes
    {
        public override void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            Imprime(ContexteMetier,
                "SELECT b.type_bon, b.montant, c.code, m.nom, m.prenom FROM bon AS b " +
                "LEFT JOIN code AS c ON (c.no_code = b.no_code) LEFT JOIN membre AS m ON (m.no_membre = b.no_membre) " +
                "WHERE b.no_bon = ANY(@bons) ORDER BY b.no_bon",
                r => new[] {
                    LoadPack.StringFormat("{0} {1:f}", TemplateObjet.EnumDescription.ReturnDescription((RepCommon.TType_Bon)r.GetInt32(0)), r.IsDBNull(1) ? 0m : r.GetDecimal(1)),
                    RepCommon.ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, r.GetString(3) ?? "", r.GetString(4) ?? ""),
                    r.GetString(2) ?? "" },
                "bons", ((OptionBons)donnees[0]).No_Bons.ToArray());
        }
    }
}

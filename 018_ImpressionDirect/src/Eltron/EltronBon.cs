using System;
using System.Threading;
using Port;
using LoadResources;
using TemplateObjet.API;

namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Etiquettes de bons sur l'imprimante Eltron (EPL2), à la mise en page des cartes (EltronCarteInterne) : le genre
    /// et le montant du bon, son client, son code en code-barres ; une étiquette par bon de l'OptionBons (donnees[0]).
    /// </summary>
    public class EltronBon : CodePos, IEditPort
    {
        public EltronBon()
        {
            AttentAfficheur = false;
        }

        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier, (OptionBons)donnees[0]);
        }

        private void _Print(RepGestionBase.ContexteMetier ContexteMetier, OptionBons OptionBons)
        {
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            Open();
            try
            {
                LireSQL(ContexteMetier,
                    "SELECT b.type_bon, b.montant, c.code, m.nom, m.prenom FROM bon AS b " +
                    "LEFT JOIN code AS c ON (c.no_code = b.no_code) LEFT JOIN membre AS m ON (m.no_membre = b.no_membre) " +
                    "WHERE b.no_bon = ANY(@bons) ORDER BY b.no_bon",
                    r =>
                    {
                        ParamIDirect.Options o = ParamIDirect.OptionIDirect;
                        string bon = LoadPack.StringFormat("{0} {1:f}", TemplateObjet.EnumDescription.ReturnDescription((RepCommon.TType_Bon)r.GetInt32(0)),
                            r.IsDBNull(1) ? 0m : r.GetDecimal(1));
                        string client = RepCommon.ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, r.GetString(3) ?? "", r.GetString(4) ?? "");
                        Write("N\nD15\n");
                        Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", o.EltronXCarte + 337, o.EltronYCarte + 155, FormatString.Max(bon.Trim(), 20)));
                        Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", o.EltronXCli + 337, o.EltronYCli + 130, FormatString.Max(client.Trim(), 20)));
                        Write(string.Format("B{0},{1},2,E30,2,1,80,B,\"{2}\"\n", o.EltronXCli + 290, o.EltronYCli + 100, (r.GetString(2) ?? "").Trim().PadLeft(13, '0')));
                        Write("P1\n");
                        // L'imprimante a le temps de sortir l'étiquette avant la suivante.
                        ContexteMetier.ProgressTraitment.CancelCheck();
                        Thread.Sleep(o.EltronDelayCarte);
                    }, "bons", OptionBons.No_Bons.ToArray());
            }
            finally
            {
                Close();
            }
        }
    }
}

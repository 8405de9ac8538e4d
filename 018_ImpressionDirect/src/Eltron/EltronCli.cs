using System;
using System.Threading;
using Port;
using LoadResources;
using TemplateObjet.API;

namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Etiquettes clients sur l'imprimante Eltron (EPL2), à la mise en page des cartes (EltronCarteInterne) : le nom du
    /// client, son identifiant, le code de sa carte en code-barres ; une étiquette par client de l'OptionClients
    /// (donnees[0]).
    /// </summary>
    public class EltronCli : CodePos, IEditPort
    {
        public EltronCli()
        {
            AttentAfficheur = false;
        }

        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier, (OptionClients)donnees[0]);
        }

        private void _Print(RepGestionBase.ContexteMetier ContexteMetier, OptionClients OptionClients)
        {
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            Open();
            try
            {
                // Le code imprimé est le premier code de la première carte du client.
                LireSQL(ContexteMetier,
                    "SELECT m.nom, m.prenom, m.ident, (SELECT c.code FROM carte AS ca JOIN codecarte AS cc ON (cc.no_carte = ca.no_carte) " +
                    "JOIN code AS c ON (c.no_code = cc.no_code) WHERE ca.no_membre = m.no_membre ORDER BY ca.no_carte, c.no_code LIMIT 1) " +
                    "FROM membre AS m WHERE m.no_membre = ANY(@membres) ORDER BY m.no_membre",
                    r =>
                    {
                        ParamIDirect.Options o = ParamIDirect.OptionIDirect;
                        string client = RepCommon.ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, r.GetString(0) ?? "", r.GetString(1) ?? "");
                        Write("N\nD15\n");
                        Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", o.EltronXCarte + 337, o.EltronYCarte + 155, FormatString.Max(client.Trim(), 20)));
                        Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", o.EltronXCli + 337, o.EltronYCli + 130, FormatString.Max((r.GetString(2) ?? "").Trim().ToUpper(), 20)));
                        Write(string.Format("B{0},{1},2,E30,2,1,80,B,\"{2}\"\n", o.EltronXCli + 290, o.EltronYCli + 100, (r.GetString(3) ?? "").Trim().PadLeft(13, '0')));
                        Write("P1\n");
                        ContexteMetier.ProgressTraitment.CancelCheck();
                        Thread.Sleep(o.EltronDelayCarte);
                    }, "membres", OptionClients.No_Membres.ToArray());
            }
            finally
            {
                Close();
            }
        }
    }
}

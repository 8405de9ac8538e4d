using System;
using Port;
using LoadResources;

namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Etiquette de test de l'imprimante Eltron (EPL2) : un texte et un code-barres aux décalages
    /// réglés pour les cartes, pour vérifier le port et le cadrage.
    /// </summary>
    public class TestImpressionEltron : CodePos, IEditPort
    {
        public TestImpressionEltron()
        {
            AttentAfficheur = false;
        }

        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            if (!IsPort())
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            Open();
            try
            {
                ParamIDirect.Options o = ParamIDirect.OptionIDirect;
                Write("N\nD15\n");
                Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", o.EltronXCarte + 337, o.EltronYCarte + 155, LoadPack.Translate("Impression de test")));
                Write(string.Format("B{0},{1},2,E30,2,1,80,B,\"{2}\"\n", o.EltronXCli + 290, o.EltronYCli + 100, "0000000000000"));
                Write("P1\n");
            }
            finally
            {
                Close();
            }
        }
    }
}

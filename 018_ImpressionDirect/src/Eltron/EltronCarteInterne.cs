/*
 * Prints a card label on an Eltron printer through the port inherited from CodePos. Print passes
 * the card number from its first argument to _Print. _Print checks and opens the port, then loads
 * the card. It writes the label with _Carte only when the card options ask for the code, waits,
 * and closes the port in a finally block.
 */
using Port;
using System;
using System.Threading;
using LoadResources;

namespace ImpressionDirect.Eltron
{
    /// <summary>
    /// Impression d'une carte cadeau
    /// </summary>
    public class EltronCarteInterne : CodePos, IEditPort
    {
        public EltronCarteInterne()
        {
            AttentAfficheur = false;
        }

        [Obsolete]
        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            // Only donnees[0] is read, and it must convert to a long.
            _Print(ContexteMetier, Convert.ToInt64(donnees[0]));            
        }
      
        private void _Print(RepGestionBase.ContexteMetier ContexteMetier,  long No_CP_Carte)
        {
            if (!IsPort())
                throw new logger.FENBEZO_Exception(150994989, LoadResources.LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

            Open();
            try
            {
                evroBex.MetierCPCarte mc = null;
                mc = evroBex.MetierCPCarte.LoadFromCPCarte(ContexteMetier, Convert.ToInt64(No_CP_Carte));

                if (mc.MetierCPParam.OptionCP.ImprimeLeCode)
                    _Carte(mc);
                // The body runs once: it checks for cancellation, then waits EltronDelayCarte
                // milliseconds before the port is closed.
                for (int i = 0; i < 1; i++)
                {
                    ContexteMetier.ProgressTraitment.CancelCheck();
                    Thread.Sleep(ParamIDirect.OptionIDirect.EltronDelayCarte);
                }
            }
            finally
            {
                Close();
            }
        }

    

        

        private void _Carte(evroBex.MetierCPCarte metiercpcarte)
        {
            Write("N\nD15\n");
            Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", ParamIDirect.OptionIDirect.EltronXCarte + 337, ParamIDirect.OptionIDirect.EltronYCarte + 155, TemplateObjet.API.FormatString.Max( metiercpcarte.MetierCPParam.OptionCP.TextCarte,20)));
            Write(string.Format("A{0},{1},2,3,1,1,N,\"{2}\"\n", ParamIDirect.OptionIDirect.EltronXCli + 337,ParamIDirect.OptionIDirect.EltronYCli + 130, TemplateObjet.API.FormatString.Max("",20) ));
            // The card code is zero-padded on the left to 13 characters, so 12345 becomes
            // 0000000012345.
            Write(string.Format("B{0},{1},2,E30,2,1,80,B,\"{2}\"\n", ParamIDirect.OptionIDirect.EltronXCli + 290, ParamIDirect.OptionIDirect.EltronYCli + 100, metiercpcarte.GetCodeCode().PadLeft(13,'0')));
            Write(string.Format("P{0}\n", 1));
        }

 
	}


 
}

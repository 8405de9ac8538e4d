/*
 * Prints a short test receipt. After checking the port, it opens it, resets the printer, and sets
 * the code page, ticket mode and bold font A. It then writes one translated test line, feeds four
 * blank lines, cuts the paper and closes the port. Print ignores donnees and forwards to _Print.
 */
using Port;
using LoadResources;

namespace ImpressionDirect.Ticket
{
    public class TestImpressionTicket : CodePos, IEditPort
    {

        #region Constructeur

        #region public TestImpressionTicket()

        public TestImpressionTicket()
        {
        }

        #endregion

        #endregion



        #region Methodes

        #region public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)

        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier);
        }
        #endregion

        #region public void _Print(RepGestionBase.ContexteMetier ContexteMetier)

        public void _Print(RepGestionBase.ContexteMetier ContexteMetier)
        {
            if (!IsPort())
            {
                throw new logger.UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }


            // Open is called outside the try block, so if it throws, the Close in the finally is
            // not reached.
            Open();
            try
            {
                #region Impression du ticket

                // Initialisation de l'imprimante
                Command(CodePos.InitPrint);

                // The code page is sent after InitPrint and before any text, so the settings from
                // these commands apply to the line written below.
                CommandCodePage();

                // On choisi le mode ticket
                Command(CodePos.SelectTicket);

                // Affectation de la POLICE A

                Command(CodePos.FontAGras);

                //Ligne blanche
                Command(CodePos.SautLigne);

                WriteLn(LoadPack.StringFormat("Impression de test"));

                Command(CodePos.SautLigne);
                Command(CodePos.SautLigne);
                Command(CodePos.SautLigne);
                Command(CodePos.SautLigne);

                // Envoi de la commande pour couper le ticket
                CutTicket();
                #endregion
            }
            finally
            {
                Close();
            }
        }
        #endregion

        #endregion

    }
}

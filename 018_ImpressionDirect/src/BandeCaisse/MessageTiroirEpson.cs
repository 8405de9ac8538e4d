/*
 * Prints a drawer-opening notice on the receipt roll. After the port check it opens the port and
 * sends the shared setup commands, the dated header and the translated text. It then selects the
 * ticket again and closes the port in a finally block.
 */
using System;
using Port;
using RepGestionBase;
using LoadResources;
using logger;

namespace ImpressionDirect.BandeCaisse
{
    internal class MessageTiroirEpson : BCaisseEpson, IEditPort
    {
        #region Constructeur
        /// <summary>
        /// Constructeur par défaut pour construire la classe
        /// </summary>
        public MessageTiroirEpson()
        {
        }
        #endregion

        #region Méthodes
        /// <summary>
        /// Imprimer sur le port défini
        /// </summary>
        public void Print(ContexteMetier ContexteMetier, params Object[] donnees)
        {
            // The donnees array is never read, so callers may pass no items. The port check runs
            // before the try, so a missing port throws without Close.
            if (IsPort() == false)
                throw new UEG_Exception(150994989, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

                try
                {
                    Open();


                    Command(CodePos.InitPrint);
                    CommandCodePage();

                    // Passage en police B
                    Command(CodePos.SelectBandeCaisse);
                    Command(CodePos.FontBNormal);

                    DebutActionBandeB();

                    
                    WriteLn(LoadPack.Translate("Ouverture tiroir"));
                    

                    Command(CodePos.SelectTicket);

                }
                finally
                {
                    Close();
                }
            }
        #endregion
    }
}

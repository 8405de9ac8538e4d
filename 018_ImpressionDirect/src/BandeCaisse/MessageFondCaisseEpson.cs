/*
 * Prints a cash-float notice on the receipt roll in font B. Print expects a UMsgLogFondCaisse in
 * donnees[0]. The private method checks the port before opening it and sends the shared setup
 * commands and dated header. It then prints store, till and date, followed by one message line.
 * The port is closed in a finally block.
 */
using System;
using Port;
using RepGestionBase;
using logger;
using TemplateObjet.API;
using LoadResources;
using Parametre;

namespace ImpressionDirect.BandeCaisse
{
    internal class MessageFondCaisseEpson : BCaisseEpson, IEditPort
    {
        #region Constructeur
        /// <summary>
        /// Constructeur par défaut pour construire la classe
        /// </summary>
        public MessageFondCaisseEpson()
        {
        }
        #endregion

        #region Méthodes
        /// <summary>
        /// Imprimer sur le port défini
        /// </summary>
        public void Print(ContexteMetier ContexteMetier, params Object[] donnees)
        {
            // Any other type in the first item throws InvalidCastException. Extra items are
            // ignored.
            _Print(ContexteMetier,  (evroBex.MetierJourneeVente.UMsgLogFondCaisse)donnees[0]);
        }

        private void _Print(ContexteMetier ContexteMetier, evroBex.MetierJourneeVente.UMsgLogFondCaisse UMsgLogFondCaisse)
        {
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
                    // Information sur le N° ticket
                    WriteLn(LoadPack.StringFormat("M{0}C{1} {2:d}",
                        UMsgLogFondCaisse.CodeMagasin, UMsgLogFondCaisse.Caisse, UMsgLogFondCaisse.Date));




                    string libelle = "";
                    // An old float of zero selects the initial-float message. Otherwise the change
                    // message shows the old amount then the new one, for example old 100 and new
                    // 150 read "de 100.00 vers 150.00".
                    if (UMsgLogFondCaisse.OldFondCaisse == 0)
                        libelle = LoadPack.StringFormat("Le fond de caisse en {1} est de : {0:f}", UMsgLogFondCaisse.NewFondCaisse, FormatString.Style(UMsgLogFondCaisse.SymboleMonnaire));
                    else
                        libelle = LoadPack.StringFormat("Changement du fond de caisse en {1} de {2:f} vers {0:f}", UMsgLogFondCaisse.NewFondCaisse, FormatString.Style(UMsgLogFondCaisse.SymboleMonnaire), UMsgLogFondCaisse.OldFondCaisse);

                    // The message goes through the WriteLn overload that also receives the PoliceB
                    // band width.
                    WriteLn(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurBande.PoliceB);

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

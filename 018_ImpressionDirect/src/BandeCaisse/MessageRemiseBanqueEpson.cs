/*
 * Prints a per-currency bank-deposit notice on the receipt roll in font B. Print unpacks four
 * items: amount, previous amount, currency label and OptionVente. After checking the port it sends
 * the shared setup commands, the dated header, a store/till/date line and one message line. The
 * port is closed in a finally block.
 */
using System;
using Port;
using RepGestionBase;
using logger;
using TemplateObjet.API;
using LoadResources;

namespace ImpressionDirect.BandeCaisse
{
    internal class MessageRemiseBanqueEpson : BCaisseEpson, IEditPort
    {
        #region Constructeur
        /// <summary>
        /// Constructeur par défaut pour construire la classe
        /// </summary>
        public MessageRemiseBanqueEpson()
        {
        }
        #endregion

        #region Méthodes
        /// <summary>
        /// Imprimer sur le port défini
        /// </summary>
        public void Print(ContexteMetier ContexteMetier, params Object[] donnees)
        {
            // The first two items must be boxed decimals, since unboxing any other numeric type to
            // decimal throws InvalidCastException.
            _Print(ContexteMetier, (decimal)donnees[0], (decimal)donnees[1], (string)donnees[2], (OptionVente)donnees[3]);
        }

        private void _Print(ContexteMetier ContexteMetier,  decimal Montant,  decimal Ancien,  string  Monnaies, OptionVente OptionVente)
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
                        OptionVente.Code_Magasin, OptionVente.Caisse, OptionVente.Date_Vte));


                    



                    string libelle = "";
                    // A previous amount of zero gives the plain deposit message. Otherwise the
                    // change message reads from Ancien to Montant, for example 300.00 to 320.00,
                    // with the styled currency label.
                    if (Ancien==0)
                        libelle =LoadPack.StringFormat("La remise en banque en {1} est de : {0:f}", Montant, FormatString.Style(Monnaies));
                    else
                        libelle = LoadPack.StringFormat("Changement de la remise en banque en {1} de {2:f} vers {0:f}", Montant, FormatString.Style(Monnaies), Ancien);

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

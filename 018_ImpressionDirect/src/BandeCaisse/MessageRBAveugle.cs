/*
 * Prints a bank-deposit notice for one payment method on the receipt roll in font B. Print unpacks
 * five items: amount, previous amount, payment label, currency and OptionVente. The header line
 * uses store, till and sale date from OptionVente, and the port is closed in a finally block.
 */
using System;
using Port;
using RepGestionBase;
using logger;
using TemplateObjet.API;
using LoadResources;

namespace ImpressionDirect.BandeCaisse
{
    public class MessageRBAveugle : BCaisseEpson, IEditPort
    {
        #region Constructeur
        /// <summary>
        /// Constructeur par défaut pour construire la classe
        /// </summary>
        public MessageRBAveugle()
        {
        }
        #endregion

        #region Méthodes
        /// <summary>
        /// Imprimer sur le port défini
        /// </summary>
        public void Print(ContexteMetier ContexteMetier, params Object[] donnees)
        {
            // The first two items must be boxed decimals, because unboxing a boxed int or double
            // to decimal throws InvalidCastException. A missing or misplaced OptionVente also
            // throws.
            _Print(ContexteMetier, (decimal)donnees[0], (decimal)donnees[1], (string)donnees[2], (string)donnees[3], (OptionVente)donnees[4]);
        }

        private void _Print(ContexteMetier ContexteMetier,  decimal Montant,  decimal Ancien, string reglement, string  Monnaies, OptionVente OptionVente)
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
                    // A previous amount of zero prints the first-deposit message. Any other value
                    // prints the change message, with {2} the previous amount and {0} the new one,
                    // for example 200.00 then 250.00.
                    if (Ancien==0)
                        libelle =LoadPack.StringFormat("La remise en banque du règlement {1} est de : {0:f}", Montant, FormatString.Style(reglement));
                    else
                        libelle = LoadPack.StringFormat("Changement de la remise en banque du règlement {1} de {2:f} vers {0:f}", Montant, FormatString.Style(reglement), Ancien);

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

/*
 * Prints only the closing part of a receipt. After checking the port, it opens the port and feeds
 * one line. TicketEpson.FinTicket then writes the footer for the shop number kept in
 * TicketEpson._InfoTicket, and the paper is cut. The port is closed in a finally block. Print
 * drops its extra arguments and forwards to _Print.
 */
using System.Drawing.Printing;
using System.IO.Ports;
using System.Xml.Serialization;


using TemplateObjet.API;
using logger;
using Port;
using LoadResources;



namespace ImpressionDirect.Ticket
{
    #region DebutTicket

    public class DebutTicket : CodePos, IEditPort
    {


        // Constructeur
        #region DebutTicket

        public DebutTicket()
        {
        }
        #endregion

        
        #region Méthodes

        #region Print

        public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
        {
            _Print(ContexteMetier);
        }

        public void _Print(RepGestionBase.ContexteMetier ContexteMetier)
        {
            #region Port non disponible
            // The check comes before the try block, so a missing port throws UEG_Exception without
            // Open or Close being called.
            if (!IsPort())
            {
                throw new UEG_Exception((int)IDMessage.MSG_IMPOSSIBLE_IMPRIMER, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }
            #endregion

            #region Procédure d'impression
            try
            {
                // Ouvrir le port d'impression
                Open();

                Command(CodePos.SautLigne);


                // Only No_Magasin is set on this new OptionVente, so FinTicket gets no other sale
                // data.
                Port.OptionVente OptionVente = new Port.OptionVente();
                OptionVente.No_Magasin = TicketEpson._InfoTicket.No_Magasin;

                TicketEpson.FinTicket(ContexteMetier, this, OptionVente);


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
    #endregion
}

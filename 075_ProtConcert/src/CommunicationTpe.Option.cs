using System;
using System.Windows.Forms;

namespace ProtConcert
{
    public partial class CommunicationTpe
    {
        /// <summary>
        /// Paiement sur le TPE du poste (OptionTPE) : Mode est le mode Concert, la date de vente
        /// part dans la zone privée que le TPE renvoie.
        /// </summary>
        public void Traitment(PEventTpe Reponse, IWin32Window Parent, DateTime DateVte, decimal Montant, string Mode)
        {
            if (Parent is Form)
                Owner = (Form)Parent;
            OptionTPE o = OptionTPE.OptionTpe;
            Lance(new ProtocoleConcert(o.TpePort.CreatePort()), o.NoCaisse, Montant, Mode, o.CodeMonnaie, DateVte.ToString("yyMMdd"), Reponse);
        }
    }
}

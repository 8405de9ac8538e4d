using System;
using System.Windows.Forms;
using Port;

namespace ProtConcert
{
    /// <summary>
    /// Paiement par carte d'un montant sur le TPE : montre la fenêtre d'attente, mène l'échange
    /// Concert sur le port donné, inscrit l'opération au journal puis rend la réponse (expéditeur :
    /// la fenêtre CommunicationTpe, que le gestionnaire ferme).
    /// </summary>
    public class Tpe
    {
        readonly decimal _Montant;
        readonly int _Caisse;
        readonly string _CodeMonnaie;
        readonly IPort _Port;
        readonly IWin32Window _Parent;
        readonly PEventTpe _Reponse;
        readonly RepMetier.MsgLog.UMsgLogCSTRights _MsgLog;

        public Tpe(decimal Montant, int Caisse, string CodeMonnaie, IPort Port, IWin32Window Parent, PEventTpe Reponse, RepMetier.MsgLog.UMsgLogCSTRights MsgLog)
        {
            _Montant = Montant;
            _Caisse = Caisse;
            _CodeMonnaie = CodeMonnaie;
            _Port = Port;
            _Parent = Parent;
            _Reponse = Reponse;
            _MsgLog = MsgLog;
        }

        public void Run()
        {
            CommunicationTpe fenetre = new CommunicationTpe(_Parent);
            // Mode Concert '1' : carte bancaire.
            fenetre.Lance(new ProtocoleConcert(_Port), _Caisse, _Montant, "1", _CodeMonnaie, "", delegate (object sender, EventArgsTPE e)
            {
                // Seules les opérations que le TPE a prises sont inscrites.
                if (_MsgLog != null && e.CodeTpe != StatTpe.Abandon)
                    _MsgLog.InsertLog();
                if (_Reponse != null)
                    _Reponse(sender, e);
            });
        }
    }
}

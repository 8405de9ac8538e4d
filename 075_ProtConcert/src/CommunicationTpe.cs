using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ProtConcert
{
    /// <summary>
    /// Fenêtre "transaction en cours" montrée pendant l'échange avec le TPE. L'échange tourne sur
    /// un fil à part ; la réponse est rendue sur le fil de la fenêtre, avec la fenêtre pour
    /// expéditeur : le gestionnaire la ferme par CloseFrom.
    /// </summary>
    public partial class CommunicationTpe : Form
    {
        readonly Label _Message;

        public CommunicationTpe(IWin32Window Parent)
        {
            Text = "TPE";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 80);
            _Message = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Name = "Message" };
            _Message.Text = "Transaction en cours sur le TPE...";
            Controls.Add(_Message);
            if (Parent is Form)
                Owner = (Form)Parent;
        }

        /// <summary>
        /// Ferme la fenêtre depuis n'importe quel fil.
        /// </summary>
        public void CloseFrom()
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
                BeginInvoke((MethodInvoker)Close);
            else
                Close();
        }

        /// <summary>
        /// Montre la fenêtre et lance la transaction ; Reponse reçoit le résultat.
        /// </summary>
        public void Lance(ProtocoleConcert Protocole, int Caisse, decimal Montant, string Mode, string CodeMonnaie, string Prive, PEventTpe Reponse)
        {
            Show();
            Thread t = new Thread(delegate ()
            {
                EventArgsTPE e;
                try
                {
                    e = Protocole.Transaction(Caisse, Montant, Mode, CodeMonnaie, Prive);
                }
                catch (Exception ex)
                {
                    e = new EventArgsTPE(StatTpe.ErreurCom) { Message = ex.Message };
                }
                if (!IsDisposed)
                    BeginInvoke((MethodInvoker)delegate ()
                    {
                        _Message.Text = e.Message;
                        if (Reponse != null)
                            Reponse(this, e);
                    });
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}

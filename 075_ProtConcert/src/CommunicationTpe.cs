using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ProtConcert
{
    /// <summary>
    /// Fenêtre "transaction en cours" montrée pendant l'échange avec le TPE. L'échange tourne sur
    /// un fil à part ; la réponse est rendue sur le fil de la fenêtre, avec la fenêtre pour
    /// expéditeur : le gestionnaire la ferme par CloseFrom, ou la laisse montrer la réponse au
    /// caissier, qui la ferme alors (Fermer, Entrée ou Échap).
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
        /// La réponse laissée à l'écran se ferme par le bouton Fermer (Entrée, Échap), qui prend le focus
        /// puis le rend au contrôle du propriétaire qui l'avait (celui que le gestionnaire a choisi).
        /// </summary>
        void Fermable()
        {
            Control retour = Owner;
            while (retour != null && !retour.Focused)
                retour = retour.Controls.Cast<Control>().FirstOrDefault(c => c.ContainsFocus);
            Button fermer = new Button() { Text = "Fermer", Dock = DockStyle.Bottom, Name = "Fermer" };
            fermer.Click += delegate
            {
                Close();
                if (retour != null)
                    retour.Focus();
            };
            Controls.Add(fermer);
            AcceptButton = CancelButton = fermer;
            Activate();
            fermer.Focus();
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
                        if (!IsDisposed)
                            Fermable();
                    });
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}

/*
 * Drives the authorization dialog from Application.Idle while VBVerrou.Verifie blocks. It checks
 * that a manager the service does not recognize is refused, and that cancelling the dialog leaves
 * the action denied.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using AvControl;
using IOLicence;
using Xunit;

namespace Magasin.Tests.UI
{
    public class VBVerrouTests
    {
        [Fact]
        public void SansLeDroit_UnResponsableNonReconnuNAutorisePas()
        {
            // Le poste n'a aucun droit (aucune session) : la fenêtre d'identification s'ouvre ; un
            // responsable que le service ne reconnaît pas est refusé, puis l'abandon laisse l'action refusée.
            int etape = 0;
            string erreur = null;
            // Each idle tick runs at most one step. Step 0 fills every text box and accepts; step
            // 1 reads the red error label and cancels. The counter keeps repeated ticks from
            // replaying a step, and after step 2 the handler does nothing.
            EventHandler pas = (s, e) =>
            {
                FenetreVerrou f = Application.OpenForms.OfType<FenetreVerrou>().FirstOrDefault();
                if (f == null || !f.Visible) return;
                var textes = f.Controls.OfType<TextBox>().ToList();
                if (etape == 0)
                {
                    etape = 1;
                    textes.ForEach(t => t.Text = "responsable");
                    ((Button)f.AcceptButton).PerformClick();
                }
                else if (etape == 1)
                {
                    etape = 2;
                    erreur = f.Controls.OfType<Label>().First(l => l.ForeColor == System.Drawing.Color.Red).Text;
                    ((Button)f.CancelButton).PerformClick();
                }
            };
            Application.Idle += pas;
            try
            {
                // Verifie returns only once the dialog closes, so the handler must be attached
                // before this call. A null result is the refusal.
                Assert.Null(VBVerrou.Verifie(CSTRights.GERANT, CSTRights.RESPONSABLE, null));
            }
            finally
            {
                Application.Idle -= pas;
            }
            Assert.Equal(2, etape);
            Assert.False(string.IsNullOrEmpty(erreur));
        }
    }
}

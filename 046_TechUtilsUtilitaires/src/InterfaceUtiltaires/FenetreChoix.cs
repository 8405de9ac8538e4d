/*
 * Base dialog for a utility's choices: derived dialogs add their controls to Contenu, stacked top
 * to bottom, and the caller reads the DialogResult set by the Valider or Annuler button.
 */
using System.Windows.Forms;
using LoadResources;

namespace TechUtils.InterfaceUtiltaires
{
    /// <summary>
    /// Fenêtre de choix d'un utilitaire : ses contrôles les uns sous les autres, Valider / Annuler en bas.
    /// </summary>
    public class FenetreChoix : Form
    {
        /// <summary>
        /// WrapContents false keeps every control in a single column, even when the column is
        /// taller than the panel.
        /// </summary>
        protected readonly FlowLayoutPanel Contenu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8), WrapContents = false };

        public FenetreChoix(string Titre)
        {
            Text = LoadPack.Translate(Titre);
            Width = 460;
            Height = 220;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Button Valider = new Button { Text = LoadPack.Translate("Valider"), DialogResult = DialogResult.OK };
            Button Annuler = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel };
            // With right-to-left flow, Annuler, added first, sits at the right edge and Valider
            // sits to its left.
            FlowLayoutPanel Barre = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            Barre.Controls.Add(Annuler);
            Barre.Controls.Add(Valider);
            // Barre is added after Contenu, so it is docked first and takes the bottom strip;
            // Contenu then fills the space above it.
            Controls.Add(Contenu);
            Controls.Add(Barre);
            AcceptButton = Valider;
            CancelButton = Annuler;
        }
    }
}

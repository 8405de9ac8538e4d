/*
 * Dialog that picks a backup file and whether to mark the restored database as a new one; the path
 * can be typed or browsed for, and the caller reads Filename and ReTag after the dialog closes.
 */
using System;
using System.Windows.Forms;
using LoadResources;

namespace TechUtils.InterfaceUtiltaires
{
    /// <summary>Choix de la sauvegarde à restaurer (fichier compressé) et du marquage de la base restaurée</summary>
    public class InterfaceRestauration : FenetreChoix
    {
        private readonly TextBox _Fichier = new TextBox { Width = 330 };
        private readonly CheckBox _ReTag = new CheckBox { AutoSize = true };

        public InterfaceRestauration() : base("Restauration de base de données")
        {
            Button Parcourir = new Button { Text = "..." , Width = 40 };
            // The file chooser fills the text box only on OK; cancelling keeps whatever was
            // already typed.
            Parcourir.Click += (s, e) =>
            {
                // The first filter shows .sav and .gz files, and the second shows all files.
                using (OpenFileDialog Choix = new OpenFileDialog { Filter = LoadPack.Translate("Sauvegardes") + "|*.sav;*.gz|*.*|*.*" })
                    if (Choix.ShowDialog(this) == DialogResult.OK) _Fichier.Text = Choix.FileName;
            };
            // This row keeps the text box and its browse button side by side inside the vertical
            // Contenu.
            FlowLayoutPanel Ligne = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            Ligne.Controls.Add(_Fichier);
            Ligne.Controls.Add(Parcourir);
            _ReTag.Text = LoadPack.Translate("Marquer la base restaurée comme une nouvelle base");
            Contenu.Controls.Add(new Label { Text = LoadPack.Translate("Fichier de sauvegarde"), AutoSize = true });
            Contenu.Controls.Add(Ligne);
            Contenu.Controls.Add(_ReTag);
        }

        /// <summary>
        /// Returned exactly as typed: not trimmed, not checked for existence, and possibly empty.
        /// </summary>
        public string Filename
        {
            get { return _Fichier.Text; }
        }

        public bool ReTag
        {
            get { return _ReTag.Checked; }
        }
    }
}

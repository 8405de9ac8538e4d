/*
 * Dialog that offers the versions listed for a licence: on load it downloads a plain-text list,
 * one version per line, into an editable combo box, so the user can pick a version or type one,
 * and ChoosenVersion returns the result.
 */
using System;
using System.Net;
using System.Windows.Forms;
using LoadResources;

namespace TechUtils.InterfaceUtiltaires
{
    /// <summary>
    /// Choix de la version à installer : les versions proposées par le site des versions pour la licence (une par
    /// ligne), ou une version saisie.
    /// </summary>
    public class ReleaseChooser : FenetreChoix
    {
        private readonly ComboBox _Versions = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDown };
        private readonly global::IOLicence.IOLicence _Licence;

        public ReleaseChooser(global::IOLicence.IOLicence Licence) : base("Installation d'une version")
        {
            _Licence = Licence;
            Contenu.Controls.Add(new Label { Text = LoadPack.Translate("Version à installer"), AutoSize = true });
            Contenu.Controls.Add(_Versions);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Only network errors are caught and logged as warnings; the dialog then opens with an
            // empty list, and a version can still be typed.
            try
            {
                // A null LicenceID is sent as an empty parameter; blank lines are dropped and each
                // version is trimmed.
                using (WebClient Client = new WebClient())
                    foreach (string Version in Client.DownloadString(RepClient.RepStream.URL_RELEASES + "?licence=" + Uri.EscapeDataString(_Licence.LicenceID ?? ""))
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        _Versions.Items.Add(Version.Trim());
            }
            catch (WebException ex)
            {
                logger.ULog.AppLog.Warning(ex, "Liste des versions");
            }
            // The first version received is preselected, when there is one.
            if (_Versions.Items.Count > 0) _Versions.SelectedIndex = 0;
        }

        /// <summary>
        /// Trimmed combo text, which may be a typed value that is not in the list, or empty.
        /// </summary>
        public string ChoosenVersion
        {
            get { return _Versions.Text.Trim(); }
        }
    }
}

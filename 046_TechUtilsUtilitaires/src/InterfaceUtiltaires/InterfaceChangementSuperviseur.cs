/*
 * Dialog asking whether to fetch and trust the new supervisor service's certificate when the
 * supervisor changes; the caller reads ChangeCertificat after the dialog closes.
 */
using System.Windows.Forms;
using LoadResources;

namespace TechUtils.InterfaceUtiltaires
{
    /// <summary>Choix du changement de service superviseur : reprendre ou non son certificat</summary>
    public class InterfaceChangementSuperviseur : FenetreChoix
    {
        /// <summary>
        /// Checked by default, so validating without touching the box asks for the certificate.
        /// </summary>
        private readonly CheckBox _ChangeCertificat = new CheckBox { AutoSize = true, Checked = true };

        public InterfaceChangementSuperviseur() : base("Changement de service superviseur")
        {
            _ChangeCertificat.Text = LoadPack.Translate("Obtenir et autoriser le certificat du nouveau service superviseur");
            Contenu.Controls.Add(_ChangeCertificat);
        }

        public bool ChangeCertificat
        {
            get { return _ChangeCertificat.Checked; }
        }
    }
}

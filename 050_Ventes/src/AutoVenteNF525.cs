using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using evroBex;
using LienSGBDM;
using LoadResources;

namespace Ventes
{
    /// <summary>
    /// Lanceur caché de la vente NF525 (menu « Vendre NF525 ») : prend la journée de vente du jour
    /// pour cette caisse et ce magasin (créée et enregistrée si elle n'existe pas encore), refuse une
    /// journée close ou dont la fin de journée est faite, puis ouvre l'écran de vente, qui ferme ce lanceur en se fermant.
    /// </summary>
    public class AutoVenteNF525 : VForm
    {
        public AutoVenteNF525()
        {
            SauvePos = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-40, -40);
            Size = new Size(1, 1);
            Shown += (sender, e) => Ouvrir();
        }

        private void Ouvrir()
        {
            MetierJourneeVente Journee = null;
            Action<Exception> Refus = Erreur =>
            {
                MessageBox.Show(this, Erreur.Message, LoadPack.Translate("Erreur"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            };
            SGBDM.Action(this, c =>
            {
                Journee = MetierJourneeVente.AutoCreateVente(c);
                if (Journee.IsCreation())
                    Journee.Sauvegarde(c);
            }, t =>
            {
                // L'écran refusé (options de la vente manquantes : la taxe par défaut) est montré comme une erreur de lecture.
                try
                {
                    if (ListeVentes.VerificationCloture(Journee.IsCloture, Journee.IsFinDeJournee, this))
                        Close();
                    else
                        new OVentesNF525().PluginRun(this, Journee);
                }
                catch (Exception Erreur)
                {
                    Refus(Erreur);
                }
            }, Refus);
        }
    }
}

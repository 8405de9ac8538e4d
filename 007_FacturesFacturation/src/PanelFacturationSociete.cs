using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LoadResources;
using MelnoBex;
using norteRo.Metier.Mouvement;

namespace Factures.Facturation
{
    /// <summary>
    /// Bloc du destinataire d'une facture (nom ou raison sociale, adresse, code postal, ville, pays),
    /// lu et écrit dans la facture ; en mode société la raison sociale est saisie, sinon le nom.
    /// </summary>
    public class PanelFacturationSociete : VUserControl
    {
        /// <summary>Erreur « champ obligatoire » de ListCheckData (4 : destinataire incomplet).</summary>
        private const int DestinataireIncomplet = 4;

        private MetierFacture _Metier;
        private bool _Societe;
        /// <summary>
        /// True while SetMetier fills the inputs, so their TextChanged does not write the loaded
        /// values back.
        /// </summary>
        private bool _Chargement;
        private readonly List<AvForm.VCtrlHotSpot> _Erreurs = new List<AvForm.VCtrlHotSpot>();

        private VTextBox vNom, vRaisonSociale, vAdresse1, vAdresse2, vAdresse3, vCodePostal, vVille, vPays;
        private VLabel vLabelNom, vLabelRaisonSociale, vErreurs;

        public PanelFacturationSociete()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            TableLayoutPanel Grille = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
            Grille.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            Grille.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            vLabelNom = Ligne(Grille, "Nom", out vNom);
            vLabelRaisonSociale = Ligne(Grille, "Raison sociale", out vRaisonSociale);
            Ligne(Grille, "Adresse", out vAdresse1);
            Ligne(Grille, "", out vAdresse2);
            Ligne(Grille, "", out vAdresse3);
            Ligne(Grille, "Code postal", out vCodePostal);
            Ligne(Grille, "Ville", out vVille);
            Ligne(Grille, "Pays", out vPays);
            vErreurs = new VLabel { Dock = DockStyle.Fill, ForeColor = System.Drawing.Color.Red, Name = "vErreurs" };
            Controls.Add(vErreurs);
            Controls.Add(Grille);
            Name = "PanelFacturationSociete";
        }

        private VLabel Ligne(TableLayoutPanel Grille, string Libelle, out VTextBox Saisie)
        {
            // A blank label stays blank and is not translated.
            VLabel Label = new VLabel { Text = Libelle == "" ? "" : LoadPack.Translate(Libelle), AutoSize = true, Anchor = AnchorStyles.Left };
            Saisie = new VTextBox { Dock = DockStyle.Fill };
            // Each input writes its text back to the invoice as it changes.
            Saisie.TextChanged += Saisie_TextChanged;
            Grille.Controls.Add(Label);
            Grille.Controls.Add(Saisie);
            return Label;
        }

        /// <summary>
        /// Montre le destinataire de la facture ; Societe : saisie de la raison sociale au lieu du nom.
        /// </summary>
        public void SetMetier(MetierFacture Metier, bool Societe)
        {
            _Metier = Metier;
            _Societe = Societe;
            _Chargement = true;
            // The finally block turns write-back on again even when a getter throws.
            try
            {
                // Both name and company name are filled in every mode; only their visibility
                // follows Societe.
                vLabelNom.Visible = vNom.Visible = !Societe;
                vLabelRaisonSociale.Visible = vRaisonSociale.Visible = Societe;
                vNom.Text = Metier.GetFactureAcNom() ?? "";
                vRaisonSociale.Text = Metier.GetFactureAcRaisonSociale() ?? "";
                vAdresse1.Text = Metier.GetFactureAcAddr1() ?? "";
                vAdresse2.Text = Metier.GetFactureAcAddr2() ?? "";
                vAdresse3.Text = Metier.GetFactureAcAddr3() ?? "";
                vCodePostal.Text = Metier.GetFactureAcCodePoste() ?? "";
                vVille.Text = Metier.GetFactureAcVille() ?? "";
                vPays.Text = Metier.GetFactureAcPays() ?? "";
            }
            finally
            {
                _Chargement = false;
            }
        }

        private void Saisie_TextChanged(object sender, EventArgs e)
        {
            // Ignored while loading, and before any invoice is set.
            if (_Chargement || _Metier == null)
                return;
            if (sender == vNom) _Metier.SetFactureAcNom(vNom.Text);
            else if (sender == vRaisonSociale) _Metier.SetFactureAcRaisonSociale(vRaisonSociale.Text);
            else if (sender == vAdresse1) _Metier.SetFactureAcAddr1(vAdresse1.Text);
            else if (sender == vAdresse2) _Metier.SetFactureAcAddr2(vAdresse2.Text);
            else if (sender == vAdresse3) _Metier.SetFactureAcAddr3(vAdresse3.Text);
            else if (sender == vCodePostal) _Metier.SetFactureAcCodePoste(vCodePostal.Text);
            else if (sender == vVille) _Metier.SetFactureAcVille(vVille.Text);
            else if (sender == vPays) _Metier.SetFactureAcPays(vPays.Text);
        }

        /// <summary>
        /// Montre les erreurs de la facture : un destinataire incomplet marque ses champs vides, les autres
        /// erreurs sont listées sous le bloc.
        /// </summary>
        public void ShowErrors(List<int> CodeErrors)
        {
            // Earlier markers are closed on each call so that they do not pile up.
            foreach (AvForm.VCtrlHotSpot Erreur in _Erreurs)
                Erreur.Close();
            _Erreurs.Clear();
            List<string> Textes = new List<string>();
            foreach (int Code in CodeErrors)
            {
                if (Code == DestinataireIncomplet)
                {
                    // Le nom peut manquer quand la raison sociale est donnée, et inversement.
                    if (vNom.Text == "" && vRaisonSociale.Text == "")
                        _Erreurs.Add(new AvForm.VCtrlHotSpot(_Societe ? vRaisonSociale : vNom, 150994945));
                    // Postal code, city and country are marked when empty; the address lines are
                    // not checked.
                    foreach (VTextBox Saisie in new VTextBox[] { vCodePostal, vVille, vPays })
                        if (Saisie.Text == "")
                            _Erreurs.Add(new AvForm.VCtrlHotSpot(Saisie, 150994945));
                }
                else
                    Textes.Add(_Metier != null ? _Metier.DescriptionError(Code) : Code.ToString());
            }
            // An empty list clears the label.
            vErreurs.Text = string.Join(Environment.NewLine, Textes);
        }
    }
}

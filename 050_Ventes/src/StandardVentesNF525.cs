using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using AvSaisie.Lieur;
using AvTextBox;
using GestionVte.Tactile;
using LoadResources;
using MelnoBex;

namespace Ventes
{
    /// <summary>
    /// Écran de vente NF525 dans sa forme la plus simple : en haut le débit (numéro, liste des débits
    /// en attente, caissier, note, carte), la zone de recherche, les lignes puis les règlements ;
    /// à droite le panneau d'informations, les photos et l'impression voulue ; les claviers
    /// tactiles en bas et à droite. Les touches de commande vont au contrôleur (EventProcessCmdKey).
    /// </summary>
    public class StandardVentesNF525 : VForm, IVentesNF525
    {
        private IOVentesNF525 _OVentes;
        private readonly SaisieNDebit _NDebit = new SaisieNDebit { Width = 90 };
        private readonly Button _ListeDebit = new Button { Text = "...", Width = 30 };
        private readonly AvRechFile _Caissier = new AvRechFile { TableToUse = AvRechFile.table.Vendeur, Width = 200 };
        private readonly VTextBox _Note = new VTextBox { Width = 260 };
        private readonly LecteurCarte _Carte = new LecteurCarte { Width = 160 };
        private readonly CheckBox _ActivationCarte = new CheckBox { Text = LoadPack.Translate("Carte"), AutoSize = true };
        private readonly VTextBox _Recherche = new VTextBox { Dock = DockStyle.Top };
        private readonly BDetailVente _Detail = new BDetailVente { Dock = DockStyle.Fill };
        private readonly BReglementVente _Reglement = new BReglementVente { Dock = DockStyle.Bottom, Height = 140 };
        private readonly Label _Total = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleRight, Font = new Font(FontFamily.GenericSansSerif, 12F, FontStyle.Bold) };
        private readonly VWebBrowser _Info = new VWebBrowser { Dock = DockStyle.Fill };
        private readonly ComboBox _Ticket = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly CheckBox _Photo = new CheckBox { Text = LoadPack.Translate("Photos"), Dock = DockStyle.Top };
        private readonly Diaporama _Diaporama = new Diaporama { Dock = DockStyle.Bottom, Height = 160 };
        private readonly SplitContainer _Bas = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true };
        private readonly SplitContainer _Droite = new SplitContainer { Dock = DockStyle.Fill, Panel2Collapsed = true };
        private readonly ClavierTactile _TactileBas = new ClavierTactile { Dock = DockStyle.Fill };
        private readonly ClavierTactile _TactileDroite = new ClavierTactile { Dock = DockStyle.Fill };

        public event EventHandler<ProcessCmdKeyEventArgs> EventProcessCmdKey;

        public StandardVentesNF525()
        {
            Size = new Size(1024, 740);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            FlowLayoutPanel Entete = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            Entete.Controls.AddRange(new Control[] {
                new Label { Text = LoadPack.Translate("Débit"), AutoSize = true, Margin = new Padding(3, 7, 0, 0) }, _NDebit, _ListeDebit,
                new Label { Text = LoadPack.Translate("Caissier"), AutoSize = true, Margin = new Padding(9, 7, 0, 0) }, _Caissier,
                new Label { Text = LoadPack.Translate("Note"), AutoSize = true, Margin = new Padding(9, 7, 0, 0) }, _Note,
                _ActivationCarte, _Carte });
            _Ticket.Items.AddRange(new object[] { LoadPack.Translate("Aucune impression"), LoadPack.Translate("Ticket"),
                LoadPack.Translate("Facture"), LoadPack.Translate("Ticket et duplicata"), LoadPack.Translate("Ticket cadeau") });
            _Ticket.SelectedIndex = 1;

            Panel Vente = new Panel { Dock = DockStyle.Fill };
            Vente.Controls.Add(_Detail);
            Vente.Controls.Add(_Recherche);
            Vente.Controls.Add(_Reglement);
            Vente.Controls.Add(_Total);

            Panel Informations = new Panel { Dock = DockStyle.Right, Width = 300 };
            Informations.Controls.Add(_Info);
            Informations.Controls.Add(_Photo);
            Informations.Controls.Add(_Ticket);
            Informations.Controls.Add(_Diaporama);

            _Droite.Panel1.Controls.Add(Vente);
            _Droite.Panel1.Controls.Add(Informations);
            _Droite.Panel2.Controls.Add(_TactileDroite);
            _Bas.Panel1.Controls.Add(_Droite);
            _Bas.Panel2.Controls.Add(_TactileBas);
            Controls.Add(_Bas);
            Controls.Add(Entete);
            FocusControl = _Recherche;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (EventProcessCmdKey != null)
            {
                ProcessCmdKeyEventArgs e = new ProcessCmdKeyEventArgs(keyData);
                EventProcessCmdKey(this, e);
                if (e.Traiter) return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public void SetOVentes(IOVentesNF525 OVentes) { _OVentes = OVentes; }
        public VForm GetForm() { return this; }
        public string Titre { get { return Text; } set { Text = value; } }

        public void ChangementDePhase(PhaseDeVente Phase)
        {
            bool Vente = Phase == PhaseDeVente.Vente;
            _Recherche.Enabled = Vente;
            _Detail.Enabled = Vente;
            _Reglement.Enabled = Vente;
            _Note.Enabled = Vente;
        }

        public void InitNewDebit(long NDebit)
        {
            _Recherche.Text = "";
            _Note.Text = "";
            _Carte.sContenuCarte = "";
            _ActivationCarte.Checked = false;
            _Total.Text = "";
            InfoHtml = "";
            ValeurNDebit = NDebit;
        }

        public VTextBox ControlRecherche { get { return _Recherche; } }
        public SaisieNDebit ControlNDebit { get { return _NDebit; } }
        public VTextBox ControlNote { get { return _Note; } }
        public AvRechFile ControlCaissier { get { return _Caissier; } }
        public LecteurCarte ControlCarte { get { return _Carte; } }
        public CheckBox ActivationCarte { get { return _ActivationCarte; } }
        public Button RechercheParListeDebit { get { return _ListeDebit; } }
        public string ValeurRecherche { get { return _Recherche.Text; } set { _Recherche.Text = value ?? ""; } }
        public string ValeurCaissier { get { return _Caissier.Choix; } set { if (string.IsNullOrEmpty(value)) _Caissier.ResetObject(); else _Caissier.Choix = value; } }
        public long ValeurNDebit
        {
            get { long n; return long.TryParse(_NDebit.Text.Trim(), out n) ? n : 0; }
            set { _NDebit.Text = value.ToString(); }
        }
        public string Note { get { return _Note.Text; } set { _Note.Text = value ?? ""; } }
        public void SelectAllRecherche() { _Recherche.SelectAll(); }

        public BDetailVente ListDetvte { get { return _Detail; } }
        public BReglementVente ListReglement { get { return _Reglement; } }

        public string TotalDebit { set { _Total.Text = value; } }
        public string InfoHtml { set { _Info.DocumentText = value ?? ""; } }
        public int Ticket { get { return _Ticket.SelectedIndex; } }
        public bool CanFacture { get; set; }

        public bool Photo { get { return _Photo.Checked; } }
        public Diaporama Diaporama { get { return _Diaporama; } }
        public SplitContainer SplitContainerBas { get { return _Bas; } }
        public SplitContainer SplitContainerDroite { get { return _Droite; } }
        public ClavierTactile TactileBas { get { return _TactileBas; } }
        public ClavierTactile TactileDroite { get { return _TactileDroite; } }
    }
}

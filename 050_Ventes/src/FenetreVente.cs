using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using AvTextBox;
using GestionVte.Tactile;
using LoadResources;
using MelnoBex;

namespace Ventes
{
    /// <summary>
    /// Ce que les deux écrans de vente (StandardVentes, StandardVentesNF525) ont en commun : en haut le débit (numéro,
    /// liste des débits en attente, caissier, note, carte), la recherche, les lignes puis les règlements et le total ;
    /// à droite le panneau d'informations, les photos et l'impression voulue ; les claviers tactiles en bas et à droite.
    /// Les touches de commande vont au contrôleur (EventProcessCmdKey).
    /// </summary>
    public abstract class FenetreVente : VForm, IFenetreVente
    {
        protected readonly SaisieNDebit _NDebit = new SaisieNDebit { Width = 90 };
        protected readonly Button _ListeDebit = new Button { Text = "...", Width = 30 };
        protected readonly AvRechFile _Caissier;
        protected readonly VTextBox _Note = new VTextBox();
        protected readonly CheckBox _ActivationCarte = new CheckBox { Text = LoadPack.Translate("Carte"), AutoSize = true };
        protected readonly VTextBox _Recherche = new VTextBox { Dock = DockStyle.Top };
        protected readonly Label _Total = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleRight, Font = new Font(FontFamily.GenericSansSerif, 12F, FontStyle.Bold) };
        private readonly VWebBrowser _Info = new VWebBrowser { Dock = DockStyle.Fill };
        private readonly ComboBox _Ticket = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly CheckBox _Photo = new CheckBox { Text = LoadPack.Translate("Photos"), Dock = DockStyle.Top };
        private readonly Diaporama _Diaporama = new Diaporama { Dock = DockStyle.Bottom, Height = 160 };
        private readonly SplitContainer _Bas = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true };
        private readonly SplitContainer _Droite = new SplitContainer { Dock = DockStyle.Fill, Panel2Collapsed = true };
        private readonly ClavierTactile _TactileBas = new ClavierTactile { Dock = DockStyle.Fill };
        private readonly ClavierTactile _TactileDroite = new ClavierTactile { Dock = DockStyle.Fill };

        // Contrôle de la phase que la fenêtre, désactivée par un traitement en cours, n'a pu mettre au clavier : il y va quand elle est rendue.
        private Control _FocusPhase;

        public event EventHandler<ProcessCmdKeyEventArgs> EventProcessCmdKey;

        protected FenetreVente(AvRechFile Caissier)
        {
            _Caissier = Caissier;
            Size = new Size(1024, 740);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            _Ticket.Items.AddRange(new object[] { LoadPack.Translate("Aucune impression"), LoadPack.Translate("Ticket"),
                LoadPack.Translate("Facture"), LoadPack.Translate("Ticket et duplicata"), LoadPack.Translate("Ticket cadeau") });
            _Ticket.SelectedIndex = 1;
        }

        /// <summary>Libellé d'un champ de l'en-tête, Gauche points après le champ précédent.</summary>
        protected static Label Libelle(string Texte, int Gauche)
        {
            return new Label { Text = LoadPack.Translate(Texte), AutoSize = true, Margin = new Padding(Gauche, 7, 0, 0) };
        }

        /// <summary>
        /// Place les contrôles : l'en-tête, puis, dans la zone de vente, les lignes, la recherche, les règlements, les
        /// totaux donnés et le total du débit.
        /// </summary>
        protected void Disposer(Control[] Entete, Control Detail, Control Reglement, params Control[] Totaux)
        {
            FlowLayoutPanel Haut = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            Haut.Controls.AddRange(Entete);

            Panel Vente = new Panel { Dock = DockStyle.Fill };
            Vente.Controls.Add(Detail);
            Vente.Controls.Add(_Recherche);
            Vente.Controls.Add(Reglement);
            Vente.Controls.AddRange(Totaux);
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
            Controls.Add(Haut);
        }

        /// <summary>Le clavier va à la recherche en vente, au numéro de débit en attente (aucun débit ouvert).</summary>
        protected void ClavierDeLaPhase(PhaseDeVente Phase)
        {
            Control Clavier = Phase == PhaseDeVente.Vente ? _Recherche : Phase == PhaseDeVente.Attente ? (Control)_NDebit : null;
            _FocusPhase = Clavier != null && !Clavier.Focus() ? Clavier : null;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            if (Enabled && _FocusPhase != null && _FocusPhase.Focus())
                _FocusPhase = null;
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

        public VForm GetForm() { return this; }
        public string Titre { get { return Text; } set { Text = value; } }

        public VTextBox ControlRecherche { get { return _Recherche; } }
        public SaisieNDebit ControlNDebit { get { return _NDebit; } }
        public VTextBox ControlNote { get { return _Note; } }
        public AvRechFile ControlCaissier { get { return _Caissier; } }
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

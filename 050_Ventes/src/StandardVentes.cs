using System;
using System.Drawing;
using System.Windows.Forms;
using AvControl;
using AvForm;
using AvSaisie.Lieur;
using AvTextBox;
using Browse;
using GestionVte.Tactile;
using Listes;
using LoadResources;
using MelnoBex;
using RepCommon;

namespace Ventes
{
    /// <summary>Caissier choisi dans la fenêtre de vente, vu comme une saisie (Donnee : son numéro).</summary>
    public class SaisieCaissier : AvRechFile, IControlSaisie
    {
        public object Donnee { get { return Choix; } set { Choix = Convert.ToString(value); } }
        public bool OnValidating() { return Choix != ""; }
    }

    /// <summary>Mot de passe du caissier (Donnee : { mot de passe }).</summary>
    public class SaisieMdp : TextBox, IControlSaisie
    {
        public SaisieMdp() { UseSystemPasswordChar = true; }
        public object Donnee { get { return new object[] { Text }; } set { Text = value is object[] ? Convert.ToString(((object[])value)[0]) : Convert.ToString(value); } }
        public bool OnValidating() { return true; }
    }

    /// <summary>
    /// Écran de vente (OVentes) dans sa forme la plus simple : en haut le débit (numéro, liste des
    /// débits en attente, caissier et son mot de passe, note, carte), la recherche, les lignes puis
    /// les règlements ; à droite le panneau d'informations, les photos et l'impression voulue ; les
    /// claviers tactiles en bas et à droite. Les touches de commande vont au contrôleur.
    /// Les colonnes suivent les cellules remplies par OVentes (_ConstructionDetvte, _ConstructionModreg)
    /// et leurs saisies l'ordre de ses ControlSaisies (quantité, %, montant, vendeur, statut, défectueux ;
    /// montant, donnée du règlement).
    /// </summary>
    public class StandardVentes : VForm, IVentes
    {
        private IOVentes _OVentes;
        private readonly SaisieNDebit _NDebit = new SaisieNDebit { Width = 90 };
        private readonly Button _ListeDebit = new Button { Text = "...", Width = 30 };
        private readonly SaisieCaissier _Caissier = new SaisieCaissier { TableToUse = AvRechFile.table.Vendeur, Width = 200 };
        private readonly SaisieMdp _Mdp = new SaisieMdp { Width = 90 };
        private readonly VTextBox _Note = new VTextBox { Width = 240 };
        private readonly CheckBox _ActivationCarte = new CheckBox { Text = LoadPack.Translate("Carte"), AutoSize = true };
        private readonly VTextBox _Recherche = new VTextBox { Dock = DockStyle.Top };
        private readonly BrowseClassWrites _Detail = new BrowseClassWrites { Dock = DockStyle.Fill };
        private readonly BrowseClassWrites _Reglement = new BrowseClassWrites { Dock = DockStyle.Bottom, Height = 140 };
        private readonly Label _Total = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleRight, Font = new Font(FontFamily.GenericSansSerif, 12F, FontStyle.Bold) };
        private readonly Label _TotalMontant = new Label { Dock = DockStyle.Bottom, Height = 20, TextAlign = ContentAlignment.MiddleRight };
        private readonly VWebBrowser _Info = new VWebBrowser { Dock = DockStyle.Fill };
        private readonly ComboBox _Ticket = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly CheckBox _Photo = new CheckBox { Text = LoadPack.Translate("Photos"), Dock = DockStyle.Top };
        private readonly Diaporama _Diaporama = new Diaporama { Dock = DockStyle.Bottom, Height = 160 };
        private readonly SplitContainer _Bas = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Panel2Collapsed = true };
        private readonly SplitContainer _Droite = new SplitContainer { Dock = DockStyle.Fill, Panel2Collapsed = true };
        private readonly ClavierTactile _TactileBas = new ClavierTactile { Dock = DockStyle.Fill };
        private readonly ClavierTactile _TactileDroite = new ClavierTactile { Dock = DockStyle.Fill };
        private readonly BColumnHeader _Vendeur, _Qte, _PVU, _PVT, _PVTHS, _RemSolde, _Statut, _Defectueux, _Montant, _DonneeReg;

        public event EventHandler<ProcessCmdKeyEventArgs> EventProcessCmdKey;

        public StandardVentes()
        {
            Size = new Size(1024, 740);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            _Vendeur = Colonne(_Detail, "Vendeur", 70, ColumnCasing.All, 3);
            Colonne(_Detail, "Désignation", 260, ColumnCasing.All);
            _Qte = Colonne(_Detail, "Qté", 60, ColumnCasing.StringMetrique, 0);
            _PVU = Colonne(_Detail, "P.U.", 80, ColumnCasing.MONETAIRE, 2);
            _RemSolde = Colonne(_Detail, "% Solde", 60, ColumnCasing.Decimalcomma, 1);
            _PVT = Colonne(_Detail, "Total", 90, ColumnCasing.MONETAIRE, 2);
            _PVTHS = Colonne(_Detail, "Total HT", 90, ColumnCasing.MONETAIRE);
            Colonne(_Detail, "Stock", 60, ColumnCasing.Entier);
            _Statut = Colonne(_Detail, "Statut", 90, ColumnCasing.All, 4);
            _Defectueux = Colonne(_Detail, "Défectueux", 80, ColumnCasing.All, 5);
            Colonne(_Detail, "TTC théorique", 0, ColumnCasing.MONETAIRE);
            Colonne(_Detail, "Total devise", 0, ColumnCasing.MONETAIRE);
            Colonne(_Reglement, "Règlement", 260, ColumnCasing.All);
            _DonneeReg = Colonne(_Reglement, "Donnée", 160, ColumnCasing.All, 1);
            _Montant = Colonne(_Reglement, "Montant", 100, ColumnCasing.MONETAIRE, 0);

            FlowLayoutPanel Entete = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
            Entete.Controls.AddRange(new Control[] {
                new Label { Text = LoadPack.Translate("Débit"), AutoSize = true, Margin = new Padding(3, 7, 0, 0) }, _NDebit, _ListeDebit,
                new Label { Text = LoadPack.Translate("Caissier"), AutoSize = true, Margin = new Padding(9, 7, 0, 0) }, _Caissier, _Mdp,
                new Label { Text = LoadPack.Translate("Note"), AutoSize = true, Margin = new Padding(9, 7, 0, 0) }, _Note,
                _ActivationCarte });
            _Ticket.Items.AddRange(new object[] { LoadPack.Translate("Aucune impression"), LoadPack.Translate("Ticket"),
                LoadPack.Translate("Facture"), LoadPack.Translate("Ticket et duplicata"), LoadPack.Translate("Ticket cadeau") });
            _Ticket.SelectedIndex = 1;

            Panel Vente = new Panel { Dock = DockStyle.Fill };
            Vente.Controls.Add(_Detail);
            Vente.Controls.Add(_Recherche);
            Vente.Controls.Add(_Reglement);
            Vente.Controls.Add(_TotalMontant);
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
            FocusControl = _NDebit;
        }

        private static BColumnHeader Colonne(BListView Liste, string Texte, int Largeur, ColumnCasing Format, int Saisie = -1)
        {
            BColumnHeader c = new BColumnHeader { Text = LoadPack.Translate(Texte), Width = Largeur, FormatChamp = Format };
            c.ColonneEdit = Saisie >= 0;
            c.TypeSaisie = (ColumnInputType)Saisie;
            Liste.Columns.Add(c);
            return c;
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

        public void SetOVentes(IOVentes OVentes) { _OVentes = OVentes; }
        public VForm GetForm() { return this; }
        public string Titre { get { return Text; } set { Text = value; } }

        public void ChangementDePhase(PhaseDeVente Phase)
        {
            bool Vente = Phase == PhaseDeVente.Vente;
            _Recherche.Enabled = Vente;
            _Detail.Enabled = Vente;
            _Reglement.Enabled = Vente;
            _Note.Enabled = Vente;
            _Caissier.Enabled = Phase == PhaseDeVente.CodeCassier;
            _Mdp.Enabled = Phase == PhaseDeVente.CodeCassier;
        }

        public void InitNewDebit(bool Relance)
        {
            _Recherche.Text = "";
            _Note.Text = "";
            _Mdp.Text = "";
            _ActivationCarte.Checked = false;
            _Total.Text = "";
            InfoHtml = "";
            _NDebit.Enabled = true;
            _NDebit.Text = "";
            if (Relance && _OVentes != null)
                _OVentes.InitNewDebit("");
        }

        public VTextBox ControlRecherche { get { return _Recherche; } }
        public SaisieNDebit ControlNDebit { get { return _NDebit; } }
        public VTextBox ControlNote { get { return _Note; } }
        public AvRechFile ControlCaissier { get { return _Caissier; } }
        public Control ControlMdp { get { return _Mdp; } }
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

        public BrowseClassWrites ListDetvte { get { return _Detail; } }
        public BrowseClassWrites ListReglement { get { return _Reglement; } }
        public BColumnHeader Qte { get { return _Qte; } }
        public BColumnHeader PVU { get { return _PVU; } }
        public BColumnHeader PVT { get { return _PVT; } }
        public BColumnHeader PVTHS { get { return _PVTHS; } }
        public BColumnHeader RemSolde { get { return _RemSolde; } }
        public BColumnHeader Vendeur { get { return _Vendeur; } }
        public BColumnHeader Statut { get { return _Statut; } }
        public BColumnHeader Defectueux { get { return _Defectueux; } }
        public BColumnHeader Montant { get { return _Montant; } }
        public BColumnHeader DonneeReg { get { return _DonneeReg; } }

        public string TotalDebit { set { _Total.Text = value; } }
        public string TotalMontant { set { _TotalMontant.Text = value; } }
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

    /// <summary>Écran de vente ouvert sur un débit enregistré (PluginRun) : le même, titré comme tel.</summary>
    public class ModificationVte : StandardVentes
    {
        public ModificationVte()
        {
            Text = LoadPack.Translate("Modification d'un débit");
        }
    }
}

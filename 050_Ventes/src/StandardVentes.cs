using System;
using System.Drawing;
using System.Windows.Forms;
using AvControl;
using AvSaisie.Lieur;
using AvTextBox;
using Browse;
using Listes;
using LoadResources;
using RepCommon;

namespace Ventes
{
    /// <summary>Caissier choisi dans la fenêtre de vente, vu comme une saisie (Donnee : son numéro).</summary>
    public class SaisieCaissier : AvRechFile, IControlSaisie
    {
        public object Donnee { get { return Choix; } set { Choix = Convert.ToString(value); } }
        public bool OnValidating() { return Choix != ""; }
    }

    /// <summary>
    /// Mot de passe du caissier (Donnee : { mot de passe }). Y entrer ne valide pas le caissier : sa validation, qui
    /// commence la vente, attend qu'on quitte le mot de passe.
    /// </summary>
    public class SaisieMdp : TextBox, IControlSaisie
    {
        public SaisieMdp() { UseSystemPasswordChar = true; CausesValidation = false; }
        public object Donnee { get { return new object[] { Text }; } set { Text = value is object[] ? Convert.ToString(((object[])value)[0]) : Convert.ToString(value); } }
        public bool OnValidating() { return true; }
    }

    /// <summary>
    /// Écran de vente (OVentes) dans sa forme la plus simple (FenetreVente) : le caissier suivi de son mot de passe,
    /// le montant sous les règlements.
    /// Les colonnes suivent les cellules remplies par OVentes (_ConstructionDetvte, _ConstructionModreg)
    /// et leurs saisies l'ordre de ses ControlSaisies (quantité, %, montant, vendeur, statut, défectueux ;
    /// montant, donnée du règlement).
    /// </summary>
    public class StandardVentes : FenetreVente, IVentes
    {
        private IOVentes _OVentes;
        private readonly SaisieMdp _Mdp = new SaisieMdp { Width = 90 };
        private readonly BrowseClassWrites _Detail = new BrowseClassWrites { Dock = DockStyle.Fill };
        private readonly BrowseClassWrites _Reglement = new BrowseClassWrites { Dock = DockStyle.Bottom, Height = 140 };
        private readonly Label _TotalMontant = new Label { Dock = DockStyle.Bottom, Height = 20, TextAlign = ContentAlignment.MiddleRight };
        private readonly BColumnHeader _Vendeur, _Qte, _PVU, _PVT, _PVTHS, _RemSolde, _Statut, _Defectueux, _Montant, _DonneeReg;

        public StandardVentes() : base(new SaisieCaissier { TableToUse = AvRechFile.table.Vendeur, Width = 200 })
        {
            _Note.Width = 240;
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

            Disposer(new Control[] { Libelle("Débit", 3), _NDebit, _ListeDebit, Libelle("Caissier", 9), _Caissier, _Mdp,
                Libelle("Note", 9), _Note, _ActivationCarte }, _Detail, _Reglement, _TotalMontant);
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

        public void SetOVentes(IOVentes OVentes) { _OVentes = OVentes; }

        public void ChangementDePhase(PhaseDeVente Phase)
        {
            // Appelé aussi par le fil d'un Traitment (OVentes.DebutDeLaVente) : les contrôles changent sur le fil de l'interface.
            if (InvokeRequired)
            {
                Invoke((Action)(() => ChangementDePhase(Phase)));
                return;
            }
            bool Vente = Phase == PhaseDeVente.Vente;
            _Recherche.Enabled = Vente;
            _Detail.Enabled = Vente;
            _Reglement.Enabled = Vente;
            _Note.Enabled = Vente;
            _Caissier.Enabled = Phase == PhaseDeVente.CodeCassier;
            _Mdp.Enabled = Phase == PhaseDeVente.CodeCassier;
            if (Vente)
            {
                _NDebit.Enabled = false;
                _ListeDebit.Enabled = false;
            }
            ClavierDeLaPhase(Phase);
        }

        public void InitNewDebit(bool Relance)
        {
            if (InvokeRequired)
            {
                Invoke((Action)(() => InitNewDebit(Relance)));
                return;
            }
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

        public Control ControlMdp { get { return _Mdp; } }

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

        public string TotalMontant { set { _TotalMontant.Text = value; } }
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

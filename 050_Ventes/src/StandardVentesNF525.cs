/*
 * Builds the NF525 sale window: a header with ticket number, ticket list, cashier, note, card
 * activation and card reader, above the detail grid, with the payment grid docked below.
 * SetOVentes attaches the controller. ChangementDePhase enables search, grids and note only in the
 * Vente phase. InitNewDebit resets the entry fields and shows the new ticket number.
 */
using System.Windows.Forms;
using AvSaisie.Lieur;
using AvTextBox;

namespace Ventes
{
    /// <summary>
    /// Écran de vente NF525 dans sa forme la plus simple (FenetreVente) : le caissier choisi sans mot de passe, le
    /// lecteur de carte au bout de l'en-tête, les grilles du débit métier (BDetailVente, BReglementVente).
    /// </summary>
    public class StandardVentesNF525 : FenetreVente, IVentesNF525
    {
        private IOVentesNF525 _OVentes;
        private readonly LecteurCarte _Carte = new LecteurCarte { Width = 160 };
        private readonly BDetailVente _Detail = new BDetailVente { Dock = DockStyle.Fill };
        private readonly BReglementVente _Reglement = new BReglementVente { Dock = DockStyle.Bottom, Height = 140 };

        /// <summary>
        /// The cashier is picked from the vendor table, and unlike StandardVentes there is no
        /// password field.
        /// </summary>
        public StandardVentesNF525() : base(new AvRechFile { TableToUse = AvRechFile.table.Vendeur, Width = 200 })
        {
            _Note.Width = 260;
            Disposer(new Control[] { Libelle("Débit", 3), _NDebit, _ListeDebit, Libelle("Caissier", 9), _Caissier,
                Libelle("Note", 9), _Note, _ActivationCarte, _Carte }, _Detail, _Reglement);
            FocusControl = _Recherche;
        }

        public void SetOVentes(IOVentesNF525 OVentes) { _OVentes = OVentes; }

        /// <summary>
        /// Only the search field, grids and note follow the phase; the cashier and ticket-number
        /// fields keep their state.
        /// </summary>
        public void ChangementDePhase(PhaseDeVente Phase)
        {
            bool Vente = Phase == PhaseDeVente.Vente;
            _Recherche.Enabled = Vente;
            _Detail.Enabled = Vente;
            _Reglement.Enabled = Vente;
            _Note.Enabled = Vente;
            ClavierDeLaPhase(Phase);
        }

        public void InitNewDebit(long NDebit)
        {
            _Recherche.Text = "";
            _Note.Text = "";
            _Carte.sContenuCarte = "";
            _ActivationCarte.Checked = false;
            _Total.Text = "";
            InfoHtml = "";
            // The ticket number is set from the caller's value rather than cleared.
            ValeurNDebit = NDebit;
        }

        public LecteurCarte ControlCarte { get { return _Carte; } }

        public BDetailVente ListDetvte { get { return _Detail; } }
        public BReglementVente ListReglement { get { return _Reglement; } }
    }
}

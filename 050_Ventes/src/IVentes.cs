using System;
using System.Windows.Forms;
using AvForm;
using AvSaisie.Lieur;
using AvTextBox;
using Browse;
using GestionVte.Tactile;
using Listes;
using MelnoBex;

namespace Ventes
{
    /// <summary>Touche de commande reçue par la fenêtre de vente ; Traiter : le contrôleur l'a prise en compte.</summary>
    public class ProcessCmdKeyEventArgs : EventArgs
    {
        public Keys Keys;
        public bool Traiter;
        public ProcessCmdKeyEventArgs(Keys Keys) { this.Keys = Keys; }
    }

    /// <summary>
    /// Ce que les deux contrôleurs de vente demandent l'un et l'autre à leur fenêtre (FenetreVente) : zones de saisie
    /// (recherche, numéro de débit, caissier, note), totaux, panneau d'informations, claviers tactiles et photos.
    /// </summary>
    public interface IFenetreVente
    {
        VForm GetForm();
        string Titre { get; set; }
        event EventHandler<ProcessCmdKeyEventArgs> EventProcessCmdKey;

        VTextBox ControlRecherche { get; }
        SaisieNDebit ControlNDebit { get; }
        VTextBox ControlNote { get; }
        AvRechFile ControlCaissier { get; }
        CheckBox ActivationCarte { get; }
        Button RechercheParListeDebit { get; }
        string ValeurRecherche { get; set; }
        string ValeurCaissier { get; set; }
        long ValeurNDebit { get; set; }
        string Note { get; set; }
        void SelectAllRecherche();

        string TotalDebit { set; }
        string InfoHtml { set; }
        /// <summary>Impression à la validation : 0 aucune, 1 ticket, 2 facture (si CanFacture), 3 ticket et duplicata, 4 ticket cadeau.</summary>
        int Ticket { get; }
        bool CanFacture { get; set; }

        bool Photo { get; }
        Diaporama Diaporama { get; }
        SplitContainer SplitContainerBas { get; }
        SplitContainer SplitContainerDroite { get; }
        ClavierTactile TactileBas { get; }
        ClavierTactile TactileDroite { get; }
    }

    /// <summary>
    /// Fenêtre de vente telle que le contrôleur OVentes la pilote : en plus, le mot de passe du caissier, les
    /// listes des lignes et des règlements avec leurs colonnes, le montant.
    /// </summary>
    public interface IVentes : IFenetreVente
    {
        void SetOVentes(IOVentes OVentes);
        void ShowOwned(Form Owner);
        /// <summary>Active les zones permises à l'étape donnée.</summary>
        void ChangementDePhase(PhaseDeVente Phase);
        /// <summary>Remet la fenêtre à blanc ; Relance : le contrôleur ouvre un nouveau débit.</summary>
        void InitNewDebit(bool Relance);

        Control ControlMdp { get; }

        BrowseClassWrites ListDetvte { get; }
        BrowseClassWrites ListReglement { get; }
        BColumnHeader Qte { get; }
        BColumnHeader PVU { get; }
        BColumnHeader PVT { get; }
        BColumnHeader PVTHS { get; }
        BColumnHeader RemSolde { get; }
        BColumnHeader Vendeur { get; }
        BColumnHeader Statut { get; }
        BColumnHeader Defectueux { get; }
        BColumnHeader Montant { get; }
        BColumnHeader DonneeReg { get; }

        string TotalMontant { set; }
    }
}

using System;
using System.Windows.Forms;
using AvForm;
using AvSaisie.Lieur;
using AvTextBox;
using GestionVte.Tactile;
using MelnoBex;

namespace Ventes
{
    /// <summary>
    /// Fenêtre de vente NF525 telle que le contrôleur OVentesNF525 la pilote : zones de saisie
    /// (recherche, numéro de débit, caissier, note, carte lue), listes des lignes et des règlements
    /// (leurs colonnes sont portées par les listes), totaux, panneau d'informations, claviers
    /// tactiles et photos.
    /// </summary>
    public interface IVentesNF525
    {
        void SetOVentes(IOVentesNF525 OVentes);
        VForm GetForm();
        string Titre { get; set; }
        /// <summary>Active les zones permises à l'étape donnée.</summary>
        void ChangementDePhase(PhaseDeVente Phase);
        /// <summary>Remet la fenêtre à blanc pour le débit numéro NDebit.</summary>
        void InitNewDebit(long NDebit);
        event EventHandler<ProcessCmdKeyEventArgs> EventProcessCmdKey;

        VTextBox ControlRecherche { get; }
        SaisieNDebit ControlNDebit { get; }
        VTextBox ControlNote { get; }
        AvRechFile ControlCaissier { get; }
        LecteurCarte ControlCarte { get; }
        CheckBox ActivationCarte { get; }
        Button RechercheParListeDebit { get; }
        string ValeurRecherche { get; set; }
        string ValeurCaissier { get; set; }
        long ValeurNDebit { get; set; }
        string Note { get; set; }
        void SelectAllRecherche();

        BDetailVente ListDetvte { get; }
        BReglementVente ListReglement { get; }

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
}

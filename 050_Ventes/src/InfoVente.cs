using System;
using GestionBase.ClassWrite;

namespace Ventes
{
    /// <summary>
    /// Contexte de la journée de vente ouverte dans l'écran de vente : entête (entvte), magasin,
    /// société, monnaies, options de vente, règlements spéciaux, caissier, carte et client du débit
    /// en cours, comptes et bons du client.
    /// </summary>
    public class InfoVente
    {
        /// <summary>Dernier numéro de débit attribué sur ce poste (poste distant : reprise du débit VTI).</summary>
        public static long DernierNDebit = 0;

        // Journée (entvte), magasin et société
        public string No_EntVte = "";
        public DateTime Date_Vte = DateTime.MinValue;
        public int Caisse = 0;
        public int Code_Magasin = 0;
        public string No_Magasin = "";
        public string NomMagasin = "";
        public string VilleMagasin = "";
        public string NomSociete = "";
        public string No_Pays = "";
        public string OrdreCheque = "";
        public bool Cloture = false;
        public bool FinDejournee = false;

        // Monnaies : celle de la journée et la double monnaie affichée (SDMonnaie)
        public string No_Monnaies = "";
        public string NomMonnaies = "";
        public string SymboleMonetaire = "";
        public string No_Double_Monnaie = "";
        public LMonnaies Monnaie;
        public LMonnaies SDMonnaie;

        /// <summary>Options de vente de la journée (copie de quaveZa.ParamVente.OptionVente).</summary>
        public quaveZa.ParamVente OptionsVente;
        public LGroupe_Taxe TaxeDefaut;
        public TParamChAuto ParamChAuto;
        public norteRo.Metier.Vente.MetierTicketService.GestionVente MetierTicketServiceGestionVente;

        // Règlements particuliers : espèces, remise, remise automatique, carte pré-payée,
        // règlement par carte cadeau, acompte, arrhes
        public TReglement ReglementES;
        public TReglement ReglementRF;
        public TReglement ReglementRA;
        public TReglement ReglementCPP;
        public TReglement ReglementRGC;
        public TReglement ReglementAC;
        public TReglement ReglementAR;

        // Débit en cours : caissier, vendeur, carte, client, ses comptes et ses bons
        public string No_Caissier = "";
        public LVendeur Vendeur;
        public LCarte Carte;
        public LMembre Membre;
        public OComptes OComptes;
        public OBons OBons;
        /// <summary>Plus petit nombre de points à partir duquel la carte donne un avantage.</summary>
        public int MinPoint = int.MaxValue;

        /// <summary>Note du débit reliée à la gestion des notes : connectée dès le début de la vente.</summary>
        public bool LinkGestionNote = false;
        public readonly GestionNoteVente GestionNote = new GestionNoteVente();

        /// <summary>Signal sonore de l'écran de vente.</summary>
        public readonly SignalVente SoundApp = new SignalVente();
    }

    /// <summary>Lien de la note du débit avec la gestion des notes.</summary>
    public class GestionNoteVente
    {
        public bool Connected;
    }

    /// <summary>Signaux sonores de l'écran de vente.</summary>
    public class SignalVente
    {
        /// <summary>Saisie refusée (code caissier inconnu...).</summary>
        public void Error()
        {
            System.Media.SystemSounds.Hand.Play();
        }
    }
}

using System;
using System.ComponentModel;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Partie de MetierMvt qui porte ses énumérations (valeurs des colonnes mvtmagasin.typeent,
    /// mvtmagasin.soustype, mvtent.politique*, mvtdet.manuel).
    /// </summary>
    public partial class MetierMvt
    {
        /// <summary>Type réel d'une entête mvtmagasin (colonne typeent).</summary>
        public enum TypeRealMvt
        {
            [Description("Aucun")] Aucune = 0,
            [Description("Aucun")] Aucun = Aucune,
            [Description("Emission de stock")] EmissionStock = 1,
            [Description("Vente client")] VenteClient = 2,
            [Description("Commande client")] CommmandeClient = 3,
            [Description("Devis")] Devis = 4,
            [Description("Facture sans mouvement")] FactureSansMouvement = 5,
            [Description("Commande interne")] CommandeInterne = 6,
            [Description("Commande interne rapide")] CommandeInterneRapide = 7,
            [Description("Commande fournisseur")] CommandeFournisseur = 8,
            [Description("Commande fournisseur")] CommandeFournis = CommandeFournisseur,
            [Description("Réception fournisseur")] ReceptionFournisseur = 9,
            [Description("Réception par BRL")] ReceptionParBRL = 10,
            [Description("Réception parent")] ReceptionParent = 11,
            [Description("Réception parent par BRL")] ReceptionParentBRL = 12,
            [Description("Réception temporaire")] TmpReception = 13,
            [Description("Ajustement de stock")] AjustementStock = 14,
            [Description("Pointage de stock")] PointageStock = 15,
            [Description("Entrée d'inventaire")] InvEntree = 16,
            [Description("Sortie d'inventaire")] InvSortie = 17,
            [Description("Entrée VPE")] VpeEntree = 18,
            [Description("Ré-entrée")] ReEntree = 19,
            [Description("Prix magasin déclenché")] PmDeclencher = 20,
            [Description("Commande")] Commande = 21,
            [Description("Entrée diverse")] DiversEntree = 22,
            [Description("Sortie diverse")] DiversSortie = 23,
            [Description("Etiquette")] Etiquette = 24,
            [Description("Sorties magasins éclatées")] MagasinEclatesSorties = 25,
            [Description("Sorties magasins facturées")] MagasinFacturesSorties = 26,
            [Description("Sorties magasins réservées")] MagasinResaSorties = 27,
            [Description("Vente parent ajustée")] VenteParentAJ = 28,
            [Description("Vente statistique")] VenteStat = 29,
            [Description("Vendu")] Vendu = 30,
            [Description("Vitrine")] Vitrine = 31,
            [Description("Recalcul")] Recalcul = 32,
            [Description("Tarification")] Tarification = 33,
            // L'émission d'un transfert (sens -1), celle dont le repère (tag) revient du logisticien (029).
            [Description("Transfert")] Transfert = EmissionStock,
            // Valeur que lisent les vues _view_histo_trareception/_receptransit du schéma.
            [Description("Réception de stock")] ReceptionStock = 128
        }

        /// <summary>
        /// Sous-type d'une entête mvtmagasin (colonne soustype) : les 16 bits hauts portent le
        /// TypeRealMvt, les bits 0x1000 (virement interne) et 0x2000 (rétrocession) sont des drapeaux,
        /// l'octet bas 0xFF marque une correction automatique.
        /// </summary>
        [Flags]
        public enum TypeUniversalMvt
        {
            [Description("Aucun")] Aucun = 0,
            [Description("Stock")] Stock = 1,
            [Description("Virement interne")] EstVirInterne = 0x1000,
            [Description("Rétrocession")] Retrocession = 0x2000,
            [Description("Emission de transfert")] EmissionTra = (TypeRealMvt.EmissionStock << 16) | 1,
            [Description("Préparation de transfert")] PrepaTra = (TypeRealMvt.EmissionStock << 16) | 2,
            [Description("Emission de retour")] EmissionRet = (TypeRealMvt.EmissionStock << 16) | 0x100,
            [Description("Correction automatique d'émission")] EmissionCorrectionAutoTra = (TypeRealMvt.EmissionStock << 16) | 0xFF,
            [Description("Emission de vente en transfert")] EmissionVteTra = (TypeRealMvt.EmissionStock << 16) | 3,
            [Description("Emission de vente sur commande")] EmissionVteCdeTra = (TypeRealMvt.EmissionStock << 16) | 4,
            [Description("Préparation de vente")] PrepaTraVte = (TypeRealMvt.EmissionStock << 16) | 5,
            [Description("Vente en gros")] VteEnGros = (TypeRealMvt.VenteClient << 16) | 4,
            [Description("Transfert EDI client")] TransfertEdiClient = (TypeRealMvt.EmissionStock << 16) | 6,
            [Description("Commande client")] CdeClient = (TypeRealMvt.CommmandeClient << 16) | 1,
            [Description("Devis")] Devis = (TypeRealMvt.Devis << 16) | 1,
            [Description("Commande interne")] CommandInterne = (TypeRealMvt.CommandeInterne << 16) | 1,
            [Description("Commande interne de vente")] CommandInterneVte = (TypeRealMvt.CommandeInterne << 16) | 2,
            [Description("Contrôle de commande interne")] ControleTraCI = (TypeRealMvt.CommandeInterne << 16) | 3,
            [Description("Réception de transfert")] ReceptionTra = (TypeRealMvt.ReceptionStock << 16) | 1,
            [Description("Réception d'achat en transfert")] ReceptionAchTra = (TypeRealMvt.ReceptionStock << 16) | 2,
            [Description("Réception d'achat sur commande")] ReceptionAchCdeTra = (TypeRealMvt.ReceptionStock << 16) | 3,
            [Description("Contrôle de réception")] ControleTraRE = (TypeRealMvt.ReceptionStock << 16) | 4,
            [Description("Réception de retour")] ReceptionRet = (TypeRealMvt.ReceptionStock << 16) | 0x200,
            [Description("Correction automatique de réception")] ReceptionCorrectionAutoTra = (TypeRealMvt.ReceptionStock << 16) | 0xFF
        }

        /// <summary>Saisie d'un transfert (colonne mvtent.politiquedesaisie).</summary>
        public enum PolitiqueDeSaisie
        {
            Aucune = 0,
            TransfertDirect = 1
        }

        /// <summary>
        /// Prix de cession d'un transfert (colonne mvtent.politiqueprixcession) : l'octet bas donne le
        /// mode de base, l'octet haut les drapeaux (0x100 : prix saisi à la main).
        /// </summary>
        public enum PolitiquePrixCession
        {
            Aucune = 0,
            Pa = 1,
            Pamp = 2,
            Pcf = 3,
            Tarification = 4,
            ManuelPa = 0x100 | Pa,
            ManuelPamp = 0x100 | Pamp,
            ManuelPcf = 0x100 | Pcf
        }

        /// <summary>Prix de vente boutique d'un transfert (colonne mvtent.politiqueprixboutique).</summary>
        public enum PolitiquePrixBoutique
        {
            Aucune = 0,
            PvDepot = 1
        }

        /// <summary>Prix fixés à la main sur un détail (colonne mvtdet.manuel).</summary>
        [Flags]
        public enum SaisiePrix
        {
            Auto = 0,
            FixePc = 1,
            FixePv = 2,
            FixePvDepot = 4
        }
        /// <summary>Sens d'une entête mvtmagasin (colonne sens) : entrée de stock, sortie, ou ni l'un ni l'autre.</summary>
        public enum SensMvt
        {
            Aucun = 0,
            Credit = 1,
            Debit = -1
        }

        /// <summary>Codes d'erreur de ListCheckData (texte par DescriptionError).</summary>
        public enum ErreurSaveData
        {
            ErreurCodeNoMagasinEmission = 1,
            ErreurCodeNoMagasinReception = 2,
            ErreurCodeNoMagasin = 3,
            ErreurCodeNoMembre = 4,
            ErreurCodeNoCollection = 5,
            ErreurCodeDateErrone = 6,
            ErreurCodeNoCde = 7,
            ErreurCodeNoMagReception = 8,
            ErreurAucunFournisseur = 9,
            ErreurCodePolitiquePrixCession = 10
        }
    }
}

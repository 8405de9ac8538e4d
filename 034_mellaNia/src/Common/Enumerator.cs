/*
 * Declares the enumerations that describe file imports: the import kinds (TImp), the settings an
 * import can carry (OptionImportion) and small value sets for buttons, date layouts, encodings,
 * movement vouchers and on/off choices. Every OptionImportion member except Aucun is decorated
 * with a French Description, a TagTImp mask naming the import kinds it lists, and a TagTParam
 * naming its value kind. Members whose TagTParam is TypeParam.Bouton also carry a TagBouton tying
 * them to a TBouton value. TImp is a 64-bit flag set, so its members combine with | into masks
 * like the ones in those TagTImp attributes.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
namespace mellaNia.Common
{
    #region Enum TBouton
    /// <summary>
    /// Each TBouton value except Aucun appears in exactly one TagBouton attribute of
    /// OptionImportion below, and those are exactly the members tagged TypeParam.Bouton; adding a
    /// button value means pairing it with a new Bouton-typed option there.
    /// </summary>
    public enum TBouton
    {
        /// <summary>
        /// First member, so it is the implicit value 0 and the default of any uninitialised
        /// TBouton; no option references it.
        /// </summary>
        Aucun,
        Arrondi,
        Ref_Marque,
        Ref_Collection,
        Ref_Magasin,
        Ref_Saison,
        Ref_Sous_Famille,
        Ref_Categorie1,
        Ref_Categorie2,
        Ref_Categorie3,
        Ref_Categorie4,
        ParamEDI,
    };
    #endregion
    #region Enum Option d'importation de fichier
    /// <summary>
    /// Values are implicit and positional: Aucun is 0, TypeArrondi 1, Separateur 2 and so on, so
    /// inserting a member anywhere but the end shifts every later number and any stored integer
    /// would then name a different option.
    /// </summary>
    public enum OptionImportion
    {
        /// <summary>
        /// Carries none of the attributes the other members have, so reading its Description,
        /// TagTImp or TagTParam yields nothing.
        /// </summary>
        Aucun,

        /// <summary>
        /// TImp.All is long.MaxValue, which contains every TImp bit, so this option lists every
        /// import kind; it is the only member paired with TBouton.Arrondi.
        /// </summary>
        [Description("Type d'arrondi")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Arrondi)]
        TypeArrondi,
        
        /// <summary>
        /// Separateur and SeparateurPhoto are the only two members typed TypeParam.Separateur.
        /// </summary>
        [Description("Séparateur de fichier")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Separateur)]
        Separateur,
        
        /// <summary>
        /// The mask names eight kinds: Modele, Commande, Reception, RecCde, ChangementPrix, Vente,
        /// ChequeCad and Solde.
        /// </summary>
        [Description("Type de prix de ventes en centièmes")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.ChequeCad|TImp.Solde)]
        [TagTParam(TypeParam.Boolean)]
        TypeDePrix,
        
        [Description("Type d'entête de ligne")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.String)]
        EnteteDeLigne,
        
        /// <summary>
        /// The only member typed TypeParam.Entier, so it is the one option expected to hold a whole
        /// number.
        /// </summary>
        [Description("Nombre de lignes à ignorer")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Entier)]
        SautLigne,
        
        /// <summary>
        /// The mask is Modele | Vente, bits 0 and 5, giving 1 + 32 = 33.
        /// </summary>
        [Description("Mappage sous-familles")]
        [TagTImp(TImp.Modele|TImp.Vente)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Sous_Famille)]
        RefSous_Famille,
        
        /// <summary>
        /// The four category mappings list only Modele, mask value 1, each with its own
        /// TBouton.Ref_CategorieN.
        /// </summary>
        [Description("Mappage <Cat1>")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Categorie1)]
        RefCategorie1,
        
        [Description("Mappage <Cat2>")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Categorie2)]
        RefCategorie2,
        
        [Description("Mappage <Cat3>")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Categorie3)]
        RefCategotie3,
        
        [Description("Mappage <Cat4>")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Categorie4)]
        RefCategorie4,
        
        /// <summary>
        /// Saison and marque mappings, like the category ones, list only Modele.
        /// </summary>
        [Description("Mappage saisons")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Saison)]
        RefSaison,
        
        [Description("Mappage marques")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Marque)]
        RefMarque,
        
        /// <summary>
        /// Mask Modele | Commande | Reception | RecCde sets bits 0 to 3, giving 1 + 2 + 4 + 8 = 15.
        /// </summary>
        [Description("Mappage collections")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Collection)]
        RefCollection,
        
        /// <summary>
        /// Eleven kinds listed; CodePolaris and the CodeNiv1 to CodeNiv4 and CodeTaille options
        /// share this same mask.
        /// </summary>
        [Description("Mappage magasins")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.Ref_Magasin)]
        RefMagasin,

        /// <summary>
        /// The only member typed TypeParam.Encoding; the TEncoding enum further down lists encoding
        /// choices by name.
        /// </summary>
        [Description("Codage du fichier")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Encoding)]
        Encoding,

        /// <summary>
        /// SepRFS shares this ten-kind mask: Modele, Commande, Reception, RecCde, ChangementPrix,
        /// Vente, Transfert, Solde, Disponibilite and DescriptionInternet.
        /// </summary>
        [Description("Codage de la sous-famille identique")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        RFSPolaris,
        
        /// <summary>
        /// Twelve kinds listed, the same set as CodeBizarre, ConstArt and FormatArt; it differs
        /// from the CodePolaris mask only by adding ChequeCad.
        /// </summary>
        [Description("Calculer la clé des codes barres")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.ChequeCad|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CalCle,

        /// <summary>
        /// EntVte, DetVte and RegVte carry TImp.Aucun, value 0, so their masks contain no import
        /// kind; they keep their positions so later members keep their numbers.
        /// </summary>
        [Description("Obselect")]
        [TagTImp(TImp.Aucun)]
        [TagTParam(TypeParam.Boolean)]
        EntVte,

        [Description("Obselect")]
        [TagTImp(TImp.Aucun)]
        [TagTParam(TypeParam.Boolean)]
        DetVte,
      
        [Description("Obselect")]
        [TagTImp(TImp.Aucun)]
        [TagTParam(TypeParam.Boolean)]
        RegVte,
        
        /// <summary>
        /// The four Type*Vte string options list only Vente, mask value 32.
        /// </summary>
        [Description("Type d'entête de journées de ventes")]
        [TagTImp(TImp.Vente)]
        [TagTParam(TypeParam.String)]
        TypeEntVte,
        
        [Description("Type d'entête de détails de ventes")]
        [TagTImp(TImp.Vente)]
        [TagTParam(TypeParam.String)]
        TypeDetVte,

        
        [Description("Type d'entête de règlements de ventes")]
        [TagTImp(TImp.Vente)]
        [TagTParam(TypeParam.String)]
        TypeRegVte,
        
        /// <summary>
        /// The only member typed TypeParam.Date; TDate below lists date layouts.
        /// </summary>
        [Description("Type de date")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Date)]
        TypeDate,
        
        [Description("Type d'entête de débits de ventes")]
        [TagTImp(TImp.Vente)]
        [TagTParam(TypeParam.String)]
        TypeDebVte,
        
        /// <summary>
        /// Boolean option listed only for Vente.
        /// </summary>
        [Description("Numero de débit au format polaris")]
        [TagTImp(TImp.Vente)]
        [TagTParam(TypeParam.Boolean)]
        DebFormat,

        /// <summary>
        /// The only member typed TypeParam.NormeEDI; its mask spells out every bit of Structure and
        /// of Bons, plus Modele, Vente, Solde, Disponibilite and DescriptionInternet.
        /// </summary>
        [Description("Norme EDI")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Cat1|TImp.Cat2|TImp.Cat3|TImp.Cat4|TImp.RFS|TImp.Marque|TImp.Magasin|TImp.Collection|TImp.Saison|TImp.Transfert|TImp.Niv1|TImp.Niv2|TImp.Niv3|TImp.Niv4|TImp.Taille|TImp.Solde|TImp.Disponibilite|TImp.Colis|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.NormeEDI)]
        NormeEDI,

        /// <summary>
        /// ID_Fourniseur and ID_Client share one mask: the NormeEDI mask without ChangementPrix,
        /// Vente and Transfert.
        /// </summary>
        [Description("Emetteur de l'interchange (ID Fourniseur EDI)")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.Cat1|TImp.Cat2|TImp.Cat3|TImp.Cat4|TImp.RFS|TImp.Marque|TImp.Magasin|TImp.Collection|TImp.Saison|TImp.Niv1|TImp.Niv2|TImp.Niv3|TImp.Niv4|TImp.Taille|TImp.Solde|TImp.Disponibilite|TImp.Colis|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.String)]
        ID_Fourniseur, 

        [Description("Destinataire de l'interchange (ID Client EDI)")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.Cat1|TImp.Cat2|TImp.Cat3|TImp.Cat4|TImp.RFS|TImp.Marque|TImp.Magasin|TImp.Collection|TImp.Saison|TImp.Niv1|TImp.Niv2|TImp.Niv3|TImp.Niv4|TImp.Taille|TImp.Solde|TImp.Disponibilite|TImp.Colis|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.String)]
        ID_Client,

        /// <summary>
        /// ForceModele, SaisieManuel and DoubleLigne are Boolean options listed only for Modele.
        /// </summary>
        [Description("Forcer le modèle sur la norme du référencier")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Boolean)]
        ForceModele,

        [Description("Forcer la saisie manuelle des informations")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Boolean)]
        SaisieManuel,

        [Description("Codes bizarres")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.ChequeCad|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CodeBizarre,

        [Description("Double lignes de prix")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Boolean)]
        DoubleLigne,

        /// <summary>
        /// ConstArt (Boolean) and FormatArt (String) share the twelve-kind mask, so both appear for
        /// the same import kinds.
        /// </summary>
        [Description("Construction codes barres")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.ChequeCad|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        ConstArt,

        [Description("Format de construction codes barres")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.ChequeCad|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.String)]
        FormatArt,

        [Description("Codes polaris")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CodePolaris,

        /// <summary>
        /// Nine kinds: the CalCle set without Vente, Inventaire and ChequeCad.
        /// </summary>
        [Description("Recherche par codes modèles")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        RechercheModele,
        
        /// <summary>
        /// Boolean option listed only for Modele.
        /// </summary>
        [Description("Support des codes barres en doublons")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Boolean)]
        CodeDoublon,
        
        /// <summary>
        /// The eleven Crontrole* options (Cat1 to Cat4, Niv1 to Niv4, RFS, Marque, Taille) all
        /// share the same nine-kind mask as RechercheModele.
        /// </summary>
        [Description("Ne pas contrôler la clé <Cat1>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleCat1,
        
        [Description("Ne pas contrôler la clé <Cat2>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleCat2,
        
        [Description("Ne pas contrôler la clé <Cat3>")] 
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleCat3,
        
        [Description("Ne pas contrôler la clé <Cat4>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleCat4,
        
        [Description("Ne pas contrôler la clé <Niv1>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleNiv1,
        
        [Description("Ne pas contrôler la clé <Niv2>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleNiv2,
        
        [Description("Ne pas contrôler la clé <Niv3>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleNiv3,
        
        [Description("Ne pas contrôler la clé <Niv4>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleNiv4,
        
        [Description("Ne pas contrôler la clé sous-famille")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleRFS,
        
        /// <summary>
        /// CalculRFS and ConvertFamille are the only options whose mask is RFS alone, bit 10, value
        /// 1024.
        /// </summary>
        [Description("Calculer le code RFS de polaris")]
        [TagTImp(TImp.RFS)]
        [TagTParam(TypeParam.Boolean)]
        CalculRFS,

        [Description("Conversion alpha-numérique de la famille")]
        [TagTImp(TImp.RFS)]
        [TagTParam(TypeParam.Boolean)]
        ConvertFamille,

        /// <summary>
        /// Photo path and photo separator list only Modele.
        /// </summary>
        [Description("Chemin des photos")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.String)]
        CheminPhotos,

        [Description("Séparateur de photos")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Separateur)]
        SeparateurPhoto,

        /// <summary>
        /// Entete and FusionEntete list every kind through TImp.All.
        /// </summary>
        [Description("Type d'entête")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.String)]
        Entete,

        [Description("Fusion d'entête")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Boolean)]
        FusionEntete,

        /// <summary>
        /// The three Tag*Inv string options list only Inventaire, bit 17, value 131072.
        /// </summary>
        [Description("Type d'entête de l'inventaire")]
        [TagTImp(TImp.Inventaire)]
        [TagTParam(TypeParam.String)]
        TagEnteteInv,

        [Description("Type d'entête de libellé d'inventaire")]
        [TagTImp(TImp.Inventaire)]
        [TagTParam(TypeParam.String)]
        TagLibelleInv,

        [Description("Type d'entête de ligne d'inventaire")]
        [TagTImp(TImp.Inventaire)]
        [TagTParam(TypeParam.String)]
        TagLigneInv,

        /// <summary>
        /// The only member typed TypeParam.ChequeCad, listed only for the ChequeCad kind, bit 18,
        /// value 262144.
        /// </summary>
        [Description("Type de bons (chèque cadeaux)")]
        [TagTImp(TImp.ChequeCad)]
        [TagTParam(TypeParam.ChequeCad)]
        TChequeCad,

        /// <summary>
        /// Bouton-typed with TImp.All, paired with TBouton.ParamEDI, the last TBouton value.
        /// </summary>
        [Description("Paramètre EDI")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Bouton)]
        [TagBouton(TBouton.ParamEDI)]
        ParametreXMLEdi,

        [Description("Type d'Edi par défaut")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.String)]
        DefautEDI,

        /// <summary>
        /// FormatCodeEnteteCde, ModifCde and CritModCde list only Commande, value 2.
        /// </summary>
        [Description("Format du code entête et de ligne au format Polaris")]
        [TagTImp(TImp.Commande)]
        [TagTParam(TypeParam.String)]
        FormatCodeEnteteCde,

        [Description("Autoriser la modification de commandes")]
        [TagTImp(TImp.Commande)]
        [TagTParam(TypeParam.Boolean)]
        ModifCde,

        [Description("Tenir compte de la date de réception prévisionnelle pour rechercher le modèle")]
        [TagTImp(TImp.Commande)]
        [TagTParam(TypeParam.Boolean)]
        CritModCde,

        /// <summary>
        /// Nine kinds: the CalCle set without ChequeCad, Disponibilite and DescriptionInternet.
        /// </summary>
        [Description("Codage du magasin identique")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde)]
        [TagTParam(TypeParam.Boolean)]
        MagasinPolaris,

        /// <summary>
        /// CodeNiv1 to CodeNiv4 and CodeTaille share the eleven-kind mask also used by RefMagasin.
        /// </summary>
        [Description("Code <Niv1>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CodeNiv1,
        
        [Description("Code <Niv2>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CodeNiv2,
        
        [Description("Code <Niv3>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CodeNiv3,
        
        [Description("Code <Niv4>")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CodeNiv4,

        [Description("Code Taille")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CodeTaille,

        /// <summary>
        /// The CodeTaille mask without Modele: ten kinds.
        /// </summary>
        [Description("Recherche Taille")]
        [TagTImp(TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Inventaire|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        RechTaille,

        [Description("Ne pas contrôler la clé marque")]
        [TagTImp(TImp.Modele | TImp.Commande | TImp.Reception | TImp.RecCde | TImp.ChangementPrix | TImp.Transfert | TImp.Solde | TImp.Disponibilite | TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleMarque,

        [Description("Ne pas contrôler la clé taille")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.Boolean)]
        CrontroleTaille,

        /// <summary>
        /// Qte_Ann, AnnuleEntCde, AnnuleLigCde and NumTagLigne list only Commande.
        /// </summary>
        [Description("Les quantités en commandes sont des annulations")]
        [TagTImp(TImp.Commande)]
        [TagTParam(TypeParam.Boolean)]
        Qte_Ann,

        [Description("Auto Mapping RFS")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Boolean)]
        AutoRFS,

        /// <summary>
        /// MvtRp (Boolean) and MvtRpBon (TypeParam.Bon) list only Reception, value 4.
        /// </summary>
        [Description("Le bon est une réception prévisionnelle")]
        [TagTImp(TImp.Reception)]
        [TagTParam(TypeParam.Boolean)]
        MvtRp,

        /// <summary>
        /// PrixSup and ForceLeBonDeChangementDePrix list only ChangementPrix, value 16.
        /// </summary>
        [Description("Prix de vente supérieur seulement")]
        [TagTImp(TImp.ChangementPrix)]
        [TagTParam(TypeParam.Boolean)]
        PrixSup,
        
        [Description("Pointeur d'annulation de commande")]
        [TagTImp(TImp.Commande)]
        [TagTParam(TypeParam.String)]
        AnnuleEntCde,

        [Description("Pointeur d'annulation de ligne commande")]
        [TagTImp(TImp.Commande)]
        [TagTParam(TypeParam.String)]
        AnnuleLigCde,

        [Description("Force le changement de prix")]
        [TagTImp(TImp.ChangementPrix)]
        [TagTParam(TypeParam.Boolean)]
        ForceLeBonDeChangementDePrix,

        [Description("Le Tag de ligne est le numéro de la ligne")]
        [TagTImp(TImp.Commande)]
        [TagTParam(TypeParam.Boolean)]
        NumTagLigne, 

        /// <summary>
        /// Listed for every kind through TImp.All.
        /// </summary>
        [Description("Ignore CR LF dans le fichier EDI")]
        [TagTImp(TImp.All)]
        [TagTParam(TypeParam.Boolean)]
        IgnoreCRLF,

        [Description("Séparateur de mappage de RFS")]
        [TagTImp(TImp.Modele|TImp.Commande|TImp.Reception|TImp.RecCde|TImp.ChangementPrix|TImp.Vente|TImp.Transfert|TImp.Solde|TImp.Disponibilite|TImp.DescriptionInternet)]
        [TagTParam(TypeParam.String)]
        SepRFS,

        [Description("Type de bon de mouvement")]
        [TagTImp(TImp.Reception)]
        [TagTParam(TypeParam.Bon)]
        MvtRpBon,

        /// <summary>
        /// PhotoGarant, AutoGencod and DebutGencod list only Modele; DebutGencod, a string, is the
        /// last member and so has the highest implicit value.
        /// </summary>
        [Description("Photo WebService centrale allemande garant")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Boolean)]
        PhotoGarant,

        [Description("Auto-création de gencod, s'ils ne sont pas définis")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.Boolean)]
        AutoGencod,
        
        [Description("début du gencod pour l'auto création")]
        [TagTImp(TImp.Modele)]
        [TagTParam(TypeParam.String)]
        DebutGencod
    }
    #endregion
    #region Enum TImp
    /// <summary>
    /// The long base type holds bit 31 and above as positive values; [Flags] lets members combine
    /// with | and makes ToString name combined values.
    /// </summary>
    [Flags]
    public enum TImp : long
    {
        /// <summary>
        /// Zero is the empty mask; it shares no bit with any member, and OptionImportion uses it
        /// for options no kind lists.
        /// </summary>
        Aucun                   = 0L,
        /// <summary>
        /// Each single kind occupies one bit, 1L &lt;&lt; n, from bit 0 here up to bit 31; the 1L
        /// literal keeps every shift in 64-bit arithmetic.
        /// </summary>
        [Description("Modèles")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.PRICAT})]
        Modele                  = 1L << 00,
        /// <summary>
        /// Commande lists ORDERS and ORDRSP; Reception and RecCde below both list ORDRSP and
        /// DESADV, so one EDI type can belong to several kinds.
        /// </summary>
        [Description("Commandes")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.ORDERS, TypeEDIImport.ORDRSP})]
        Commande                = 1L << 01,
        [Description("Réceptions")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.ORDRSP, TypeEDIImport.DESADV})]
        Reception               = 1L << 02,
        [Description("Réceptions sur commandes")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.ORDRSP, TypeEDIImport.DESADV})]
        RecCde                  = 1L << 03,
        /// <summary>
        /// Kinds here and below carry TagEdi with a string argument instead of a TypeEDIImport
        /// array.
        /// </summary>
        [Description("Changements de prix")]
        [TagEdi("")]
        ChangementPrix          = 1L << 04,
        [Description("Ventes")]
        [TagEdi("")]
        Vente                   = 1L << 05,
        [Description("Categories 1")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.PRICAT})]
        Cat1                    = 1L << 06,
        [Description("Categories 2")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.PRICAT})]
        Cat2                    = 1L << 07,
        [Description("Categories 3")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.PRICAT})]
        Cat3                    = 1L << 08,
        [Description("Categories 4")]
        [TagEdi(new TypeEDIImport[]{TypeEDIImport.PRICAT})]
        Cat4                    = 1L << 09,
        [Description("Sous-familles")]
        [TagEdi("")]
        RFS                     = 1L << 10,
        [Description("Marques")]
        [TagEdi("")]
        Marque                  = 1L << 11,
        [Description("Magasins")]
        [TagEdi("")]
        Magasin                 = 1L << 12,
        [Description("Collections")]
        [TagEdi("")]
        Collection              = 1L << 13,
        [Description("Saisons")]
        [TagEdi("")]
        Saison                  = 1L << 14,
        [Description("Référenciers")]
        [TagEdi("")]
        Referencier             = 1L << 15,
        [Description("Cartes pré-payées")]
        [TagEdi("")]
        CartesPrepayées         = 1L << 16,
        [Description("Inventaire par code barres")]
        [TagEdi("")]
        Inventaire              = 1L << 17,
        [Description("Chèque cadeaux, Avoir ...")]
        [TagEdi("")]
        ChequeCad               = 1L << 18,
        [Description("Transfert")]
        [TagEdi("")]
        Transfert               = 1L << 19,
        [Description("Niveau 1")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Niv1                    = 1L << 20,
        [Description("Niveau 2")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Niv2                    = 1L << 21,
        [Description("Niveau 3")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Niv3                    = 1L << 22,
        [Description("Niveau 4")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Niv4                    = 1L << 23,
        [Description("Code Taille")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Taille                  = 1L << 24,
        [Description("Acquittement commande")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        AcquittementCde         = 1L << 25,
        [Description("Changement de modèle")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        ChangementDeModele      = 1L << 26,
        [Description("Solde")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Solde                   = 1L << 27,
        [Description("Disponibilité")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Disponibilite           = 1L << 28,
        [Description("Colis")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        Colis                   = 1L << 29,
        [Description("Grille de tailles")]
        [TagEdi(new TypeEDIImport[] { TypeEDIImport.PRICAT })]
        GrilleTaille            = 1L << 30,
        /// <summary>
        /// 1L &lt;&lt; 31 is 2147483648, one above int.MaxValue, which an int-based enum could not
        /// hold as a positive value.
        /// </summary>
        [Description("Description Internet")]
        [TagEdi("")]
        DescriptionInternet     = 1L << 31,
        /// <summary>
        /// long.MaxValue sets bits 0 through 62, so All contains every single kind above plus bits
        /// no member uses.
        /// </summary>
        All                     = long.MaxValue,       // tous les fonctions de la DLL
        /// <summary>
        /// Bits 1, 4, 2, 3 and 19 give 2 + 16 + 4 + 8 + 524288 = 524318.
        /// </summary>
        Bons                    = Commande | ChangementPrix | Reception | RecCde | Transfert ,
        /// <summary>
        /// Fifteen bits: Cat1 to Cat4 (6 to 9), RFS (10), Marque to Saison (11 to 14), Niv1 to Niv4
        /// (20 to 23), Taille (24) and Colis (29).
        /// </summary>
        Structure               = Cat1 | Cat2 | Cat3 | Cat4 | RFS | Marque | Magasin | Collection | Saison | Niv1 | Niv2 | Niv3 | Niv4 | Taille | Colis
    }
    #endregion
    #region Enum TDate
    /// <summary>
    /// Standard is 0, the default; the other three describe fixed digit layouts with year first,
    /// with or without dashes and with a four- or two-digit year.
    /// </summary>
    public enum TDate
    {
        [Description("Date du systéme")]
        Standard,
        [Description( "Format de Date AAAAMMDD" )]
        YYYYMMDD,
        [Description( "Format de Date AAAA-MM-DD" )]
        YYYY_MM_DD,
        [Description( "Format de Date AAMMDD" )]
        YYMMDD
    }
    #endregion
    #region Enum TEncoding
    /// <summary>
    /// The names match the static properties of System.Text.Encoding with the same names; Default
    /// is 0 and so the value of an unset TEncoding.
    /// </summary>
    public enum TEncoding
    {
        [Description("Défaut (Code pasge ASCII du systéme actuel)")]
        Default,
        [Description("ASCII")]
        ASCII,
        [Description("BigEndianUnicode")]
        BigEndianUnicode,
        [Description("Unicode")]
        Unicode,
        [Description("UTF32")]
        UTF32,
        [Description("UTF7")]
        UTF7,
        [Description("UTF8")]
        UTF8
    };
    #endregion
    #region Enum TBonMvt
    /// <summary>
    /// Four movement voucher kinds with implicit values LD 0, RP 1, AE 2, RF 3.
    /// </summary>
    public enum TBonMvt
    {
        [Description("Livraison directe")]
        LD,
        [Description("Réception prévisionnelle")]
        RP,
        [Description("Ajustement sur erreur")]
        AE,
        [Description("Retour fournisseur")]
        RF
    };
    #endregion
    #region Enum TBool
    /// <summary>
    /// False is 0 and True is 1, so a cast from an int 0 or 1 lands on the matching member.
    /// </summary>
    public enum TBool
    {
        [Description("Désactivé")]
        False,
        [Description("Activé")]
        True
    };
    #endregion
}

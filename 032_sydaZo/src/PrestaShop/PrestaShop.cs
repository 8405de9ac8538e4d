using System;
using System.Security.Cryptography.X509Certificates;
using System.ComponentModel;
using System.Web;
using System.Xml.Serialization;

#region METHODES D'ENVOIE
namespace sydaZo.PrestaShop
{
    /// <summary>
    /// Méthode à utiliser pour l'envoie des requêtes au serveur
    /// </summary>
    public enum PrestaShopCatalogMethod
    {
        /// <summary>
        /// A préférer. Tout passe par le démarrage de process iCatalog. Le plus fiable et le plus instructif pour l'utilisateur.
        /// </summary>
        [Description("Méthode naturelle")]
        Natural = 0,

        /// <summary>
        /// A privilégier également. Tout passe en direct via le NetworkLayer pour avoir les réponses immédiates. Le plus fiable mais pas compatible dans tous les environnements.
        /// Utilisez cette méthode si la méthode naturelle ne fonctionne pas car plus robuste.
        /// </summary>
        [Description("Méthode stricte")]
        Strict = 1,

        /// <summary>
        /// A utiliser avec précautions. Force la méthode stricte même si le NetworkLayer n'est pas là (pertes de réponses des requêtes, synchro imprévue).
        /// Utilisez plutôt la méthode naturelle si ça ne fonctionne pas.
        /// </summary>
        [Description("Méthode laxiste")]
        Unstrict = 2,
    }
}
#endregion

#region OPTIONS DE SYNCHRONISATION ET AUTRES
namespace sydaZo.PrestaShop
{
    /// <summary>
    /// Précise le niveau de dévelloppement souhaité pour chaque produit dans l'IHM.
    /// </summary>
    public enum PrestaShopNiveauDetail
    {
        /// <summary>
        /// The Description text is what the user sees, while the numbers 0 to 2 are what gets
        /// stored.
        /// </summary>
        [Description("Automatique")]
        Automatique = 0,
        [Description("Oui, si utilisé")]
        Toujours = 1,
        [Description("Non, si possible")]
        Jamais = 2
    }

    /// <summary>
    /// Options de synchronisation
    /// PAHT pour savoir si le prix envoyé sur PrestaShop est HT ou TTC
    /// NoSales pour ne pas utiliser les historiques de vente à la synchronisation
    /// ManageDimensions pour permettre à iCatalog d'envoyer les dimensions, le poids
    /// iAuto N° Niveau : Permet de calculer automatiquement le niveau de détail à utiliser
    /// N°Niveau : Force la synchronisation uniquement sur le/les niveaux selectionnés
    /// </summary>
    [Flags]
    public enum PrestaShopSyncOptions
    {
        /// <summary>
        /// Each member is its own power of two, so options combine with |. Zero means no option is
        /// set, and for example PAHT | ManagePhotos equals 1025.
        /// </summary>
        PAHT = 1,
        NoSales = 2,
        ManageDimensions = 4,
        ManageTags = 8,
        ManageDescriptions = 16,
        ManageLibelles = 32,
        ManageCategories = 64,
        ManageURL = 128,
        AutoActive = 256,
        AutoActiveOnStock = 512,
        ManagePhotos = 1024,
        DontUseGENCODEToSync = 2048,
        SyncPromos = 4096,
        /// <summary>
        /// The four level bits, 8192 to 65536, can be combined to pick several levels at once.
        /// </summary>
        iAutoNiveau1 = 8192,
        iAutoNiveau2 = 16384,
        iAutoNiveau3 = 32768,
        iAutoNiveau4 = 65536,
        /// <summary>
        /// These reuse the exact bits of iAutoNiveau1 to iAutoNiveau4, so each pair is one flag
        /// under two names. Setting either sets both, and ToString may print either name for that
        /// bit.
        /// </summary>
        AutoNiveau1 = 8192,
        AutoNiveau2 = 16384,
        AutoNiveau3 = 32768,
        AutoNiveau4 = 65536,
        /// <summary>
        /// Every bit from 131072 up is already taken, so any new level needs a value beyond
        /// 4194304.
        /// </summary>
        MonoNiveau = 131072,
        DontManagePrice = 262144,
        SyncRayon = 524288,
        SyncFamille = 1048576,
        ExportInfos = 2097152,
        NoStockSync = 4194304,
        /// <summary>
        /// Autres noms employés par les appelants pour les mêmes options.
        /// </summary>
        SynchroniseTags = ManageTags,
        SyncCategories = ManageCategories,
        ManageProductActivationByStock = AutoActiveOnStock,
        Photos = ManagePhotos,
        ExportPromotionalPricesUntilEndOfSale = SyncPromos,
        NoPriceSync = DontManagePrice,
        SyncExtendedInfosToMarque = ExportInfos,
        /// <summary>
        /// Prix d'achat envoyé sur les déclinaisons.
        /// </summary>
        SyncPurchasePrice = 8388608,
        PA = SyncPurchasePrice,
        OnlyUseEANToSync = 16777216,
        SyncDirectNiveauJumeleToProduct = 33554432,
        DispatchProductsInCategories = 67108864,
    }
}
#endregion

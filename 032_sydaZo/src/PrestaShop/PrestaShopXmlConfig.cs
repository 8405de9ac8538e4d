using System.Collections.Generic;
using TemplateObjet;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Réglages d'un site PrestaShop, gardés en XML dans si_site.config.
	/// </summary>
	public class PrestaShopXmlConfig : SerializableXml<PrestaShopXmlConfig>
	{
		/// <summary>
		/// Adresse du webservice, « /api/ » compris (PrestaShopWebSiteConfiguration l'ajoute à l'adresse du site).
		/// </summary>
		public string URL;
		public string APIKey;
		/// <summary>
		/// Langue des textes envoyés ; négative, les fournisseurs du pont ne sont pas créés.
		/// </summary>
		public int LangID = 1;
		public string ShopID = "1";
		/// <summary>
		/// Catégorie racine du catalogue ; vide, elle est cherchée sur le site.
		/// </summary>
		public string RootCategoryID;
		public PrestaShopCatalogMethod CatalogMethod = PrestaShopCatalogMethod.Natural;
		public PrestaShopSyncOptions Options;
		/// <summary>
		/// 1 à 4 : un seul niveau de catégories ; autre : rayons, familles et sous-familles.
		/// </summary>
		public int CategoryIndex;
		public PrestaShopNiveauDetail[] ParametrageNiveaux = new PrestaShopNiveauDetail[4];
		/// <summary>
		/// État des commandes à importer en ventes, et état donné aux commandes importées (vide : inchangé).
		/// </summary>
		public string ImportOrderState;
		public string ImportedOrderState;
		/// <summary>
		/// Motif des mouvements de stock envoyés (PrestaShop 1.4).
		/// </summary>
		public string StockMvtReason;

		public long NoVendeur;
		public long NoTypeCarte;
		public long NoSousFamilleDivers;
		public long NoSousFamilleFraisDePort;
		public long NoSousFamilleEmballage;
		/// <summary>
		/// Magasins dont le stock est envoyé ; vide : le magasin du site.
		/// </summary>
		public List<long> NosMagasinStock = new List<long>();
		/// <summary>
		/// Règlement de chaque mode de paiement PrestaShop (« payment » des commandes, « voucher », « detaxe »...).
		/// </summary>
		public List<PrestaShopReglement> Reglements = new List<PrestaShopReglement>();
	}

	public class PrestaShopReglement
	{
		public string Nom;
		public long NoReglement;
	}
}

using TemplateObjet;

namespace sydaZo.GestionSites
{
	/// <summary>
	/// Réglages d'un site iCatalog (IPS) gardés en XML dans si_site.config : le site PrestaShop vers lequel ses
	/// adresses sont redirigées (ipsSite.ConvertURL2PrestaShop), et l'échange du service avec le site (ipsSite.StartSites).
	/// </summary>
	public class SiteExtendedConfig : SerializableXml<SiteExtendedConfig>
	{
		/// <summary>Numéro (no_si_site) du site PrestaShop de la conversion ; vide : aucun</summary>
		public string ConvertToPrestaShopId = "";
		/// <summary>Adresse d'échange du site avec le service (ipsSite.URL) ; vide : le service ne l'écoute pas</summary>
		public string URL = "";
		/// <summary>Clé de signature des demandes au site (ipsSite.SignImportKey) et identifiant du service auprès de lui</summary>
		public string SignImportKey = "";
		public string AuthID = "";
	}

	/// <summary>
	/// Paiement en ligne d'un site, gardé en XML dans si_site.payconfig : un bloc par prestataire.
	/// </summary>
	public class PayConfig : SerializableXml<PayConfig>
	{
		/// <summary>Prestataire Paybox</summary>
		public class PayboxConfig
		{
			/// <summary>Clé secrète de signature HMAC des échanges</summary>
			public string HMAC = "";
		}

		public PayboxConfig PAYBOX = new PayboxConfig();
	}
}

using System;
using RepGestionBase.Replication;
using sydaZo.GestionSites;

namespace iCatalog.ManageWebsites
{
	/// <summary>
	/// Fiche d'un site iCatalog (si_site) : son nom de domaine, ses réglages (site PrestaShop de la conversion des
	/// adresses) et son paiement en ligne (clé Paybox).
	/// </summary>
	public partial class WebsiteModif
	{
		private SiteExtendedConfig _SiteExtendedConfig = new SiteExtendedConfig();
		private PayConfig _PayConfig = new PayConfig();
		/// <summary>Réglages tels que lus, remis en XML : inchangés, la colonne garde son texte</summary>
		private string _ConfigLue, _PayConfigLue;

		public WebsiteModif()
		{
			InitializeComponent();
		}

		protected override string GetSQLTableName() { return "si_site"; }

		protected override void OnOpeningCreation()
		{
			base.OnOpeningCreation();
			_SiteExtendedConfig = new SiteExtendedConfig();
			_PayConfig = new PayConfig();
			_ConfigLue = _PayConfigLue = null;
			Afficher();
		}

		/// <summary>Réglages lus ; des réglages illisibles (autre sorte de site) repartent à vide</summary>
		protected override void DataLoaded(object LoadedData)
		{
			_SiteExtendedConfig = Lire<SiteExtendedConfig>(Valeur("config"));
			_PayConfig = Lire<PayConfig>(Valeur("payconfig"));
			_ConfigLue = _SiteExtendedConfig.ToXml();
			_PayConfigLue = _PayConfig.ToXml();
			Afficher();
		}

		private static T Lire<T>(string Xml) where T : TemplateObjet.SerializableXml<T>, new()
		{
			if (Xml == "") return new T();
			try { return TemplateObjet.SerializableXml<T>.LoadFromXML(Xml) ?? new T(); }
			catch (Exception) { return new T(); }
		}

		private void Afficher()
		{
			vTextBoxDomainName.Text = Valeur("main_domain_name");
			vTextBoxPAYBOX_HMAC.Text = _PayConfig.PAYBOX.HMAC;
			avRechFilePrestaShopId.Choix = _SiteExtendedConfig.ConvertToPrestaShopId;
			buttonConvertToPrestaShop.Enabled = !IsInCreation && !string.IsNullOrEmpty(_SiteExtendedConfig.ConvertToPrestaShopId);
		}

		protected override void Implementation(Fields Champs)
		{
			Champs.Add(new Field("main_domain_name", vTextBoxDomainName.Text.Trim()));
			string config = _SiteExtendedConfig.ToXml(), payconfig = _PayConfig.ToXml();
			Champs.Add(new Field("config", config == _ConfigLue ? Valeur("config") : config));
			Champs.Add(new Field("payconfig", payconfig == _PayConfigLue ? Valeur("payconfig") : payconfig));
			if (IsInCreation) Champs.Add(new Field("quarantaine", 0));
		}
	}
}

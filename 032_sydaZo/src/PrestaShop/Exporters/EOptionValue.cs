using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Attribute values of one group of EProductOption ("libelle" of each row), matched by group and name.
	/// </summary>
	abstract class EOptionValue : PrestaShopExporter<ProductOptionValue>
	{
		readonly long _Groupe;
		string _GroupID;

		protected EOptionValue(PrestaShopWebService webService, long groupe) : base(webService, true) { _Groupe = groupe; }

		/// <summary>
		/// Attribute group on the shop, created on first use.
		/// </summary>
		protected string GroupID { get { return _GroupID ?? (_GroupID = WebService.ProductOptionExporter.AssureExistsOnPrestashopFor(_Groupe)); } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(ProductOptionValue obj)
		{
			return obj.GroupID.Value + "|" + obj.Name.GetValue(WebService.Configuration._SpecificConfig.LangID);
		}

		protected override string GetAlternativeRefFor(WorkData data) { return GroupID + "|" + GetStringData(data, "libelle"); }

		protected override ProductOptionValue CreatePrestaShopObject() { return new ProductOptionValue(WebService); }

		protected override bool OnFillItem(ProductOptionValue obj, WorkData data)
		{
			var libelle = GetStringData(data, "libelle").Trim();
			if (libelle == "" || GroupID == null) return false;
			obj.Name.SetValue(WebService.Configuration._SpecificConfig.LangID, libelle);
			if (obj.IsOnCreation) obj.GroupID.Value = GroupID;
			return true;
		}
	}
}

using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// The bridge's own suppliers on the shop, which articles are linked to: 1 for the stock sent by the
	/// bridge, 2 for the recovery stock. Matched by name.
	/// </summary>
	class ESupplier : PrestaShopExporter<Supplier>
	{
		public override string ExporterName { get { return "fournisseurs"; } }

		public override string MapLocalName { get { return "fournisseur"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(Supplier obj) { return obj.Name.Value; }

		protected override string GetAlternativeRefFor(WorkData data) { return GetStringData(data, "nom"); }

		public ESupplier(PrestaShopWebService webService) : base(webService, true) { }

		protected override Supplier CreatePrestaShopObject() { return new Supplier(WebService); }

		protected override string GetSqlQueryFieldID() { return "f.no"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("nom", "f.nom") }; }

		protected override string GetSqlFrom() { return "(VALUES (1, 'Magasin'), (2, 'Magasin - stock de récupération')) AS f(no, nom)"; }

		protected override bool OnFillItem(Supplier obj, WorkData data)
		{
			obj.Name.Value = GetStringData(data, "nom");
			if (obj.IsOnCreation) obj.Active.Value = true;
			return true;
		}
	}
}

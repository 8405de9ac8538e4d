/*
 * Reads each brand of a model with a published, non-quarantined variant on the configured site and
 * stores it as a shop manufacturer named after it. An unlinked brand is looked up by manufacturer
 * name. EModele and EModeleArticle call AssureExistsOnPrestashopFor on this exporter to get a
 * product's manufacturer ID.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Exports the brands of the models published on the site as shop manufacturers, matched by name.
	/// </summary>
	class EMarque : PrestaShopExporter<Manufacturer>
	{
		public override string ExporterName { get { return "marques"; } }

		public override string MapLocalName { get { return "marque"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(Manufacturer obj) { return obj.Name.Value; }

		/// <summary>
		/// The lookup key is the untrimmed name, while OnFillItem stores it trimmed.
		/// </summary>
		protected override string GetAlternativeRefFor(WorkData data) { return GetStringData(data, "nom"); }

		public EMarque(PrestaShopWebService webService) : base(webService, true) { }

		protected override Manufacturer CreatePrestaShopObject() { return new Manufacturer(WebService); }

		protected override string GetSqlQueryFieldID() { return "ma.no_marque"; }

		/// <summary>
		/// With no last-modification column, Read selects NULL as the mark, so SyncChanges rereads
		/// every published brand on each run.
		/// </summary>
		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("nom", "ma.nom") }; }

		protected override string GetSqlFrom() { return "marque AS ma"; }

		/// <summary>
		/// Only brands of at least one model with a published variant on the site.
		/// </summary>
		protected override string GetSqlWherePublished()
		{
			return string.Format("ma.no_marque IN (SELECT _m.no_marque FROM modele AS _m JOIN critmod AS _c ON (_c.no_modele = _m.no_modele) " +
				"JOIN si_critmod AS _sic ON (_sic.no_critmod = _c.no_critmod AND _sic.no_si_site = {0}) WHERE _sic.published > 0 AND _m.quarantaine = 0 AND _c.quarantaine = 0)", WebService.Configuration.NoSite);
		}

		protected override bool OnFillItem(Manufacturer obj, WorkData data)
		{
			var nom = GetStringData(data, "nom").Trim();
			// A blank name makes Export skip storing: an unlinked brand gets null, and a linked
			// one keeps its existing ID.
			if (nom == "") return false;
			obj.Name.Value = nom;
			// Activation is set only on creation, so a manufacturer deactivated on the shop stays
			// so.
			if (obj.IsOnCreation) obj.Active.Value = true;
			return true;
		}
	}
}

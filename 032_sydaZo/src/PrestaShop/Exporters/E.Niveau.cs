using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Values of level n (table niveau1 to niveau4) as values of the "Niveau n" attribute.
	/// </summary>
	class ENiveau : EOptionValue
	{
		readonly int _Niveau;

		public override string ExporterName { get { return "niveaux" + _Niveau; } }

		public override string MapLocalName { get { return "niveau" + _Niveau; } }

		public ENiveau(PrestaShopWebService webService, int niveau) : base(webService, niveau) { _Niveau = niveau; }

		protected override string GetSqlQueryFieldID() { return "n.no_niveau" + _Niveau; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "n.libelle") }; }

		protected override string GetSqlFrom() { return "niveau" + _Niveau + " AS n"; }
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Un site PrestaShop (si_site) : son magasin et sa caisse de référence, ses réglages (si_site.config) et
	/// ce qui en découle pour l'importation des ventes (vendeur, sous-familles, règlements).
	/// </summary>
	public class PrestaShopWebSiteConfiguration
	{
		/// <summary>
		/// Sous-famille des lignes ajoutées aux ventes et son taux de taxe (multiplicateur, 1,20 pour 20 %).
		/// </summary>
		public class RFS
		{
			public long No;
			public decimal TauxTaxe = 1;
		}

		public readonly long NoSite;
		public readonly PrestaShopXmlConfig _SpecificConfig;
		public PrestaShopXmlConfig Config { get { return _SpecificConfig; } }
		public long NoMagasinRef;
		public int CodeMagasinRef;
		public int CodeCaisse;
		public long NoPaysMagRef;
		public bool Inited;
		public readonly RFS RFS_Divers = new RFS(), RFS_FraisDePort = new RFS(), RFS_Emballage = new RFS();
		internal string _PrestaShopSupplierID, _PrestaShopRecuperationSupplierID;

		public string CodedNoSite { get { return NoSite.ToString(); } }
		public long NoVendeur { get { return _SpecificConfig.NoVendeur; } }
		public long NoTypeCarte { get { return _SpecificConfig.NoTypeCarte; } }
		public IEnumerable<long> NosMagasinStock { get { return _SpecificConfig.NosMagasinStock.Count > 0 ? _SpecificConfig.NosMagasinStock : new List<long> { NoMagasinRef }; } }
		/// <summary>
		/// Fournisseurs du pont sur le site (le second pour le stock de récupération), connus après la
		/// création du PrestaShopWebService.
		/// </summary>
		public string PrestaShopSupplierID { get { return _PrestaShopSupplierID; } }
		public string PrestaShopRecuperationSupplierID { get { return _PrestaShopRecuperationSupplierID; } }

		public PrestaShopWebSiteConfiguration(ContexteMetier ctx, long noSite)
		{
			NoSite = noSite;
			string xml = null;
			bool found = false;
			ctx.SQLReader(string.Format("SELECT s.no_magasin, s.caisse, s.config, m.code_magasin, m.no_pays FROM si_site AS s LEFT JOIN magasin AS m ON (m.no_magasin = s.no_magasin) WHERE s.no_si_site = {0}", noSite),
				delegate (RepGestionSQL.SQLReaderResult r)
				{
					var dr = r.DataReader;
					found = true;
					NoMagasinRef = dr.IsDBNull(0) ? 0 : dr.GetInt64(0);
					CodeCaisse = dr.IsDBNull(1) ? 0 : Convert.ToInt32(dr.GetValue(1));
					xml = dr.IsDBNull(2) ? null : dr.GetString(2);
					CodeMagasinRef = dr.IsDBNull(3) ? 0 : Convert.ToInt32(dr.GetValue(3));
					NoPaysMagRef = dr.IsDBNull(4) ? 0 : dr.GetInt64(4);
				});
			if (!found) throw new LException("Le site internet n°{0} n'existe pas", noSite);
			if (string.IsNullOrEmpty(xml)) throw new LException("Le site internet n°{0} n'a pas de configuration PrestaShop", noSite);
			_SpecificConfig = PrestaShopXmlConfig.LoadFromXML(xml);
			var url = (_SpecificConfig.URL ?? "").Trim();
			if (!url.EndsWith("/")) url += "/";
			if (!url.EndsWith("/api/")) url += "api/";
			_SpecificConfig.URL = url;
		}

		/// <summary>
		/// Lit les taux de taxe des sous-familles des lignes ajoutées aux ventes.
		/// </summary>
		public void Init(ContexteMetier ctx, PrestaShopWebService webService)
		{
			foreach (var rfs in new[] { Tuple.Create(RFS_Divers, _SpecificConfig.NoSousFamilleDivers), Tuple.Create(RFS_FraisDePort, _SpecificConfig.NoSousFamilleFraisDePort), Tuple.Create(RFS_Emballage, _SpecificConfig.NoSousFamilleEmballage) })
			{
				rfs.Item1.No = rfs.Item2;
				rfs.Item1.TauxTaxe = 1;
				ctx.SQLReader(string.Format("SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) " +
					"WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.no_groupe_taxe = (SELECT no_groupe_taxe FROM sous_famille WHERE no_sous_famille = {1})", NoPaysMagRef, rfs.Item2),
					delegate (RepGestionSQL.SQLReaderResult r) { if (!r.DataReader.IsDBNull(0)) rfs.Item1.TauxTaxe = 1 + Convert.ToDecimal(r.DataReader.GetValue(0)); });
			}
			Inited = true;
		}

		/// <summary>
		/// Règlement du mode de paiement nom : celui des réglages, sinon le règlement « PrestaShop nom ». Absent,
		/// il est créé si creer (remise : règlement de remise), sinon 0.
		/// </summary>
		public long GetNoReglementFor(ContexteMetier ctx, string nom, bool creer, bool remise)
		{
			var r = _SpecificConfig.Reglements.FirstOrDefault(x => string.Equals(x.Nom, nom, StringComparison.OrdinalIgnoreCase));
			if (r != null && r.NoReglement != 0) return r.NoReglement;
			var libelle = "PrestaShop " + nom;
			long no = 0;
			ctx.SQLReader(string.Format("SELECT no_reglement FROM reglement WHERE libelle = '{0}' AND quarantaine = 0 ORDER BY no_reglement", TemplateObjet.API.FormatString.SqlEscape(libelle)),
				delegate (RepGestionSQL.SQLReaderResult res) { if (no == 0) no = res.DataReader.GetInt64(0); });
			if (no == 0 && creer)
			{
				int flag = remise ? (int)ComportementReglement.FlagRemise : 0;
				no = Convert.ToInt64(ctx.SendToReplicateur(new InstructionInsert("reglement", new Field("libelle", libelle), new Field("libellecourt", nom.Length > 10 ? nom.Substring(0, 10) : nom),
					new Field("flag", flag), new Field("quarantaine", 0))).ReturnNo_Interne("reglement"));
			}
			return no;
		}
	}
}

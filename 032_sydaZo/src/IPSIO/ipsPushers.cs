using System;
using LoadResources;

namespace sydaZo.IPSIO
{
	/// <summary>Requêtes de lecture qu'un pousseur fournit pour un site (index du cache ipsSite.GetPusherQuery)</summary>
	public enum IPSIOQueryType
	{
		/// <summary>Lignes modifiées depuis la révision du site</summary>
		Modifications = 0,
		/// <summary>Lignes supprimées (mises en quarantaine) depuis la révision du site</summary>
		Suppressions = 1
	}

	/// <summary>Les pousseurs : chacun envoie au site les lignes d'une table</summary>
	public static class ipsPushers
	{
		public abstract class ipsPusher
		{
			/// <summary>Identifiant du pousseur (clé de ipsSite.StatusByPusherId)</summary>
			public abstract string ID { get; }
			/// <summary>Nom affiché (annonces aux sessions d'administration)</summary>
			public abstract string HumanName { get; }
			/// <summary>
			/// Requête SQL de lecture des données à pousser au site pour ce type de requête : ses deux premières
			/// colonnes (revision_date, revision_id) donnent la révision de la ligne ; paramètres @site, @magasin
			/// (no_si_site et magasin du site), @date et @id (la révision que le site a déjà)
			/// </summary>
			public abstract string ComputeGetDataQuery(ipsSite Site, IPSIOQueryType QueryType);

			/// <summary>Les lignes de Select postérieures à la révision (@date, @id), dans l'ordre des révisions</summary>
			protected static string DepuisRevision(string Select)
			{
				return "SELECT * FROM (" + Select + ") AS q WHERE q.revision_date > @date OR (q.revision_date = @date AND q.revision_id > @id) " +
					"ORDER BY q.revision_date, q.revision_id";
			}
		}

		/// <summary>Les modèles publiés sur le site (si_critmod) : code, libellés, marque</summary>
		public class ipsPusherModeles : ipsPusher
		{
			public override string ID { get { return "modeles"; } }
			public override string HumanName { get { return LoadPack.Translate("Modèles"); } }

			public override string ComputeGetDataQuery(ipsSite Site, IPSIOQueryType QueryType)
			{
				bool Modifications = QueryType == IPSIOQueryType.Modifications;
				return DepuisRevision("SELECT COALESCE(GREATEST(sic.t_lastmodif, c.t_lastmodif, m.t_lastmodif), '0001-01-01') AS revision_date, " +
					"c.no_critmod::text AS revision_id, c.no_critmod" +
					(Modifications ? ", m.no_modele, m.code_modele, m.libelle, c.libelle AS libelle_critmod, ma.nom AS marque" : "") +
					" FROM si_critmod AS sic JOIN critmod AS c ON (c.no_critmod = sic.no_critmod) JOIN modele AS m ON (m.no_modele = c.no_modele)" +
					" LEFT JOIN marque AS ma ON (ma.no_marque = m.no_marque)" +
					" WHERE sic.no_si_site = @site AND " + (Modifications ? "" : "NOT ") + "(sic.published > 0 AND c.quarantaine = 0)");
			}
		}

		/// <summary>Les articles (tailles) des modèles publiés, dans le magasin du site : stock et prix</summary>
		public class ipsPusherArticles : ipsPusher
		{
			public override string ID { get { return "articles"; } }
			public override string HumanName { get { return LoadPack.Translate("Stocks et prix"); } }

			public override string ComputeGetDataQuery(ipsSite Site, IPSIOQueryType QueryType)
			{
				bool Modifications = QueryType == IPSIOQueryType.Modifications;
				return DepuisRevision("SELECT COALESCE(GREATEST(sic.t_lastmodif, a.t_lastmodif), '0001-01-01') AS revision_date, " +
					"a.no_article::text AS revision_id, a.no_article" +
					(Modifications ? ", a.no_critmod, t.libelle AS taille, a.stock, a.pva" : "") +
					" FROM article AS a JOIN si_critmod AS sic ON (sic.no_critmod = a.no_critmod AND sic.no_si_site = @site)" +
					" JOIN critmod AS c ON (c.no_critmod = a.no_critmod) LEFT JOIN libtaille AS t ON (t.no_libtaille = a.no_libtaille)" +
					" WHERE a.no_magasin = @magasin AND " + (Modifications ? "" : "NOT ") + "(a.quarantaine = 0 AND sic.published > 0 AND c.quarantaine = 0)");
			}
		}

		/// <summary>Les pousseurs de chaque site, dans l'ordre de leurs envois</summary>
		public static readonly ipsPusher[] Liste = { new ipsPusherModeles(), new ipsPusherArticles() };
	}

	/// <summary>Etat d'un pousseur sur un site : la dernière révision que le site a reçue</summary>
	public class ipsSiteStatus
	{
		public string PusherId = "";
		public ipsRevision Revision = ipsRevision.Empty;
	}

	/// <summary>Echanges avec le site IPS : les erreurs qu'ils remontent</summary>
	public partial class ipsPushToServer
	{
		/// <summary>Réponse d'erreur du site (code rendu et texte d'erreur)</summary>
		public class PushException : Exception
		{
			public readonly string ReturnedParameters;
			public readonly string ErrStr;
			public PushException(string ReturnedParameters, string ErrStr)
				: base(string.Format("{0} : {1}", ReturnedParameters, ErrStr))
			{ this.ReturnedParameters = ReturnedParameters ?? ""; this.ErrStr = ErrStr ?? ""; }
		}
		/// <summary>Le site demande de reprendre l'échange (révisions à recharger, nouveau challenge)</summary>
		public class RetryException : Exception
		{
			public RetryException(string Message) : base(Message) { }
		}
	}
}

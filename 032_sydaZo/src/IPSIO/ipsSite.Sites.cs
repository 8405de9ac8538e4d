using System.Collections.Generic;
using System.Data;
using RepGestionBase;
using sydaZo.GestionSites;
using TemplateObjet;

namespace sydaZo.IPSIO
{
	public partial class ipsSite
	{
		/// <summary>L'envoi au site (service vers site) de ses pousseurs</summary>
		public ipsPushToServer PUSH;

		/// <summary>
		/// Démarre l'écoute (POP) et l'envoi (PUSH) de chaque site iCatalog de la base : un si_site hors quarantaine dont
		/// les réglages (SiteExtendedConfig) donnent l'adresse d'échange. Ils tournent sur le traitement général du service.
		/// </summary>
		public static List<ipsSite> StartSites(ReplicationDaemon Daemon)
		{
			List<ipsSite> Sites = new List<ipsSite>();
			ProgressTraitment Traitment = Daemon.GetGeneralTraitment();
			IDbConnection Connexion = Daemon.SqlPool.GetConnection(Traitment);
			try
			{
				new ContexteReplicateur(Traitment, Daemon.CreateEnvironment(), Connexion).SQLReader("SELECT no_si_site, no_magasin, main_domain_name, config FROM si_site WHERE quarantaine = 0 ORDER BY no_si_site", r =>
				{
					SiteExtendedConfig Config = r.DataReader.IsDBNull(3) ? null : SiteExtendedConfig.LoadFromXML(r.DataReader.GetString(3));
					if (Config == null || string.IsNullOrEmpty(Config.URL))
						return;
					string Nom = r.DataReader.IsDBNull(2) ? "" : r.DataReader.GetString(2);
					Sites.Add(new ipsSite(Daemon)
					{
						NoSiSite = r.DataReader.GetInt64(0).ToString(),
						NoMagasin = r.DataReader.IsDBNull(1) ? "" : r.DataReader.GetInt64(1).ToString(),
						SiteName = Nom,
						InternalName = Nom,
						URL = Config.URL,
						SignImportKey = Config.SignImportKey,
						AuthID = Config.AuthID
					});
				});
			}
			finally
			{
				Daemon.SqlPool.Delock(Connexion);
			}
			foreach (ipsSite Site in Sites)
			{
				Site.POP = new ipsPopFromServer(Daemon, Site);
				Site.POP.Start();
				Site.PUSH = new ipsPushToServer(Daemon, Site);
				Site.PUSH.Start();
			}
			return Sites;
		}

		/// <summary>Arrête les écoutes et les envois des sites (le traitement général du service est déjà annulé)</summary>
		public static void StopSites(List<ipsSite> Sites)
		{
			foreach (ipsSite Site in Sites)
			{
				if (Site.POP != null)
					Site.POP.Stop();
				if (Site.PUSH != null)
					Site.PUSH.Stop();
			}
		}
	}
}

using System;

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
			/// <summary>Requête SQL de lecture des données à pousser au site pour ce type de requête</summary>
			public abstract string ComputeGetDataQuery(ipsSite Site, IPSIOQueryType QueryType);
		}
	}

	/// <summary>Etat d'un pousseur sur un site : la dernière révision que le site a reçue</summary>
	public class ipsSiteStatus
	{
		public string PusherId = "";
		public ipsRevision Revision = ipsRevision.Empty;
	}

	/// <summary>Echanges avec le site IPS : les erreurs qu'ils remontent</summary>
	public class ipsPushToServer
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

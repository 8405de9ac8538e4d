using System;
using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// L'état du service de réplication (notification REPSTAT)
	/// </summary>
	[Serializable]
	public class RepState : SerializableXml<RepState>
	{
		/// <summary>
		/// Identité d'un réplicateur : hôte, port d'écoute et numéro unique
		/// </summary>
		public class IDReplicateur
		{
			public readonly string HostName;
			public readonly int ListenPort;
			public readonly int NUR;

			public IDReplicateur(string HostName, int ListenPort, int NUR)
			{
				this.HostName = HostName;
				this.ListenPort = ListenPort;
				this.NUR = NUR;
			}

			public override string ToString()
			{
				return HostName + ":" + ListenPort + "#" + NUR;
			}
		}

		public string Status = "";
		public int QueuedJobs = 0;
		public int ConnectedUsers = 0;
		public DateTime LastReplication = DateTime.MinValue;
	}
}

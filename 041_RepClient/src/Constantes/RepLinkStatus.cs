using System;

namespace RepClient.Constantes
{
	/// <summary>
	/// Etat du lien avec le service de réplication (combinable)
	/// </summary>
	[Flags]
	public enum RepLinkStatus
	{
		Disconnected = 0,
		Connected = 1,
		Authentificated = 2,
		/// <summary>Un changement d'état est en cours (voir RepLinkChange)</summary>
		Changing = 4,
		/// <summary>Le lien est chiffré</summary>
		Securized = 8,
		/// <summary>Réseau non sûr : les traces sont détruites à la fin</summary>
		HazardousNetwork = 16
	}

	/// <summary>
	/// Le changement d'état en cours du lien
	/// </summary>
	public enum RepLinkChange
	{
		None,
		Connecting,
		Authentificating,
		Disconnecting
	}
}

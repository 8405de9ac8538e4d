using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Classement des adresses : machine locale, réseau privé
	/// </summary>
	public static class VNWNetworks
	{
		private static IPAddress[] Resolve(string Host)
		{
			IPAddress IP;
			if (IPAddress.TryParse(Host, out IP)) return new IPAddress[] { IP };
			try { return Dns.GetHostAddresses(Host); }
			catch (Exception) { return new IPAddress[0]; }
		}

		/// <summary>
		/// L'hôte désigne la boucle locale (localhost, 127.x, ::1)
		/// </summary>
		public static bool IsLocalHost(string Host)
		{
			if (string.IsNullOrEmpty(Host)) return false;
			if (Host.ToLower() == "localhost") return true;
			IPAddress IP;
			return IPAddress.TryParse(Host, out IP) && IPAddress.IsLoopback(IP);
		}

		/// <summary>
		/// L'hôte est cette machine (boucle locale ou une de ses adresses)
		/// </summary>
		public static bool IsLocalMachine(string Host)
		{
			if (IsLocalHost(Host)) return true;
			if (string.Equals(Host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
			IPAddress[] Targets = Resolve(Host);
			foreach (NetworkInterface NI in NetworkInterface.GetAllNetworkInterfaces())
				foreach (UnicastIPAddressInformation UA in NI.GetIPProperties().UnicastAddresses)
					foreach (IPAddress T in Targets)
						if (UA.Address.Equals(T)) return true;
			return false;
		}

		/// <summary>
		/// L'hôte est dans un réseau privé (RFC 1918, lien local, IPv6 unique-local) ou local
		/// </summary>
		public static bool IsLocalNetwork(string Host)
		{
			if (IsLocalHost(Host)) return true;
			foreach (IPAddress IP in Resolve(Host))
			{
				if (IPAddress.IsLoopback(IP)) return true;
				if (IP.AddressFamily == AddressFamily.InterNetwork)
				{
					byte[] B = IP.GetAddressBytes();
					if (B[0] == 10 || (B[0] == 172 && B[1] >= 16 && B[1] <= 31) || (B[0] == 192 && B[1] == 168) || (B[0] == 169 && B[1] == 254))
						return true;
				}
				else if (IP.AddressFamily == AddressFamily.InterNetworkV6)
				{
					byte[] B = IP.GetAddressBytes();
					if (IP.IsIPv6LinkLocal || IP.IsIPv6SiteLocal || (B[0] & 0xFE) == 0xFC)
						return true;
				}
			}
			return false;
		}
	}
}

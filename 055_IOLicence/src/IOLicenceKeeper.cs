using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace IOLicence
{
	/// <summary>
	/// Identification du poste auprès du service
	/// </summary>
	public static class IOLicenceKeeper
	{
		/// <summary>
		/// Identifiant stable du poste : empreinte du nom de machine et des adresses matérielles
		/// des cartes réseau physiques
		/// </summary>
		public static string GetComputerID()
		{
			List<string> Macs = new List<string>();
			try
			{
				foreach (NetworkInterface NI in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (NI.NetworkInterfaceType == NetworkInterfaceType.Loopback || NI.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
					string M = NI.GetPhysicalAddress().ToString();
					if (M != "" && M.Trim('0') != "") Macs.Add(M);
				}
			}
			catch (NetworkInformationException) { }
			Macs.Sort(StringComparer.Ordinal);
			string Source = Environment.MachineName.ToUpperInvariant() + "|" + string.Join(",", Macs);
			using (SHA256 H = SHA256.Create())
			{
				byte[] B = H.ComputeHash(Encoding.UTF8.GetBytes(Source));
				StringBuilder SB = new StringBuilder("PC:");
				for (int i = 0; i < 16; i++) SB.Append(B[i].ToString("X2"));
				return SB.ToString();
			}
		}
	}
}

using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Outils pour les certificats X509
	/// </summary>
	public static class X509Utils
	{
		/// <summary>
		/// Charge un certificat depuis son texte PEM (ou le base64 DER seul)
		/// </summary>
		public static X509Certificate2 LoadFromPEM(string PEM)
		{
			Match M = Regex.Match(PEM, "-----BEGIN CERTIFICATE-----(?<b>[^-]*)-----END CERTIFICATE-----");
			string B64 = M.Success ? M.Groups["b"].Value : PEM;
			return new X509Certificate2(Convert.FromBase64String(Regex.Replace(B64, @"\s", "")));
		}

		/// <summary>
		/// Le nom d'hôte propriétaire du certificat (CN du sujet)
		/// </summary>
		public static string GetCertOwnerHost(this X509Certificate2 Certificate)
		{
			return Certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "";
		}
	}
}

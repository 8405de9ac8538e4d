/*
 * Keeps a list of accepted server certificates, each stored as the Base64 text of its raw bytes,
 * and is serializable through SerializableXml.
 */
using System;

using System.Security.Cryptography.X509Certificates;

using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// Container de liste de certificats trusted
	/// </summary>
	public class RepServerCerts : SerializableXml<RepServerCerts>
	{
		private string GetCertificatTxt(X509Certificate2 Certificate)
		{
			return Convert.ToBase64String(Certificate.RawData);
		}

		#region public string[] Certificates = new string[0];

		public string[] Certificates = new string[0];

		public bool Contains(X509Certificate2 Certificate)
		{
			string CertificatTxt = GetCertificatTxt(Certificate);
			foreach(string CertificatTxti in Certificates)
			{
				// Matching compares exact Base64 text, so only byte-identical certificates match.
				if(CertificatTxti == CertificatTxt)
				{
					return true;
				}
			}
			return false;
		}
		public void Add(X509Certificate2 Certificate)
		{
			// Copies the array into one with an extra slot; there is no duplicate check, so adding
			// a known certificate stores it twice.
			string[] NewCertificates = new string[Certificates.Length + 1];
			int Count = 0;
			foreach(string Certificati in Certificates)
			{
				NewCertificates[Count++] = Certificati;
			}
			NewCertificates[Count] = GetCertificatTxt(Certificate);
			Certificates = NewCertificates;
		}
		#endregion
	}
}

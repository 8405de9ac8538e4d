using System;
using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// Informations d'identification du service connecté (réponse à « serverinfos »)
	/// </summary>
	[Serializable]
	public class RepServerInfos : SerializableXml<RepServerInfos>
	{
		public string HostName = "";
		public string AliasName = "";
		public int ListenPort = 0;
		/// <summary>Numéro unique du réplicateur</summary>
		public int NUR = 0;
		public int NoReplicateur = 0;
		public string NoMagasin = "";
		public bool IsMasterRep = false;
		public bool IsolatedMode = false;
		public bool TestingMode = false;
		public string ProductRevision = "0.0";
		/// <summary>Certificat du service au format PEM</summary>
		public string PEMCertificate = "";
		/// <summary>Compression proposée ("gzip" ou "")</summary>
		public string CompressionLayer = "";
		/// <summary>Taille à partir de laquelle les paquets sont compressés</summary>
		public int ZipPoint = 0;
		public bool IsSureNetwork = false;
		/// <summary>Texte de la licence active sur le service</summary>
		public string LicenceString = "";
	}
}

using System;
using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// L'utilisateur identifié sur le service (réponse à « userinfos »)
	/// </summary>
	[Serializable]
	public class RepConnectedUser : SerializableXml<RepConnectedUser>
	{
		public string Login = "";
		public int No_Profil = 0;
		public TokenKind ProfilToken = TokenKind.None;
		/// <summary>Adresse de la base de données (VNWURL)</summary>
		public string BaseParams = "";
		/// <summary>Droits au format texte de IOLicence.Rights</summary>
		public string Rights = "";
		/// <summary>Le jeton utilisé (XML de Token) ou null</summary>
		public string UsedToken = null;
		public string WebSessionId = "";
		/// <summary>Empreinte de la machine du poste</summary>
		public string macHash = "";
	}
}

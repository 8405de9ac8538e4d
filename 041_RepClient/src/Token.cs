using System;
using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// Le jeton d'identification sous lequel l'utilisateur attache le service
	/// </summary>
	[Serializable]
	public class Token : SerializableXml<Token>
	{
		public TokenKind Kind = TokenKind.None;
		public string NoMagasin = "";
		public short CodeCaisse = 0;

		public static Token LoadFromXml(string Xml)
		{
			return LoadFromXML(Xml);
		}
	}
}

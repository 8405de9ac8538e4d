using System;

namespace RepClient
{
	/// <summary>
	/// Le jeton d'identification sous lequel l'utilisateur attache le service
	/// </summary>
	public class Token
	{
		public TokenKind Kind = TokenKind.None;
		public string NoMagasin = "";
		public short CodeCaisse = 0;
	}
}

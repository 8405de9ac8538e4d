using System;
using System.IO;
using NetworkLayer.Utilitaires;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Réponse du webservice qui n'est pas le XML attendu : le message reprend le début de la réponse reçue
	/// (au plus 2000 caractères) et son code HTTP.
	/// </summary>
	public class PrestaShopReponseNonAttendue : PrestaShopException
	{
		public PrestaShopReponseNonAttendue(string message, HttpClient client, Stream inputStream)
			: this(message, client, ReadStart(inputStream)) { }

		PrestaShopReponseNonAttendue(string message, HttpClient client, string reponse)
			: base(string.Format("{0}{1} : {2}", message, client != null && client.LastResponse != null ? " (HTTP " + (int)client.LastResponse.StatusCode + ")" : "", reponse), reponse) { }

		static string ReadStart(Stream inputStream)
		{
			if (inputStream == null) return "";
			try
			{
				if (inputStream.CanSeek) inputStream.Seek(0, SeekOrigin.Begin);
				var buf = new char[2000];
				var n = new StreamReader(inputStream).ReadBlock(buf, 0, buf.Length);
				return new string(buf, 0, n);
			}
			catch (Exception) { return ""; }
		}
	}
}

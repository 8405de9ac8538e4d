using System;
using System.IO;
using System.Net;
using System.Xml;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Échec d'un appel au webservice PrestaShop : le message reprend l'objet en cause, le code HTTP et les
	/// messages d'erreur du corps de la réponse (&lt;errors&gt;&lt;error&gt;&lt;message&gt;).
	/// </summary>
	public class PrestaShopException : Exception
	{
		public readonly PrestaShopRestObject Objet;
		public readonly HttpStatusCode? StatusCode;
		public readonly string Reponse;

		public PrestaShopException(Exception e, PrestaShopRestObject objet)
			: this(e, objet, ReadResponse(e as WebException)) { }

		PrestaShopException(Exception e, PrestaShopRestObject objet, string reponse)
			: base(BuildMessage(e, objet, reponse), e)
		{
			Objet = objet;
			Reponse = reponse;
			var r = (e as WebException)?.Response as HttpWebResponse;
			if (r != null) StatusCode = r.StatusCode;
		}

		protected PrestaShopException(string message, string reponse) : base(message) { Reponse = reponse; }

		static string ReadResponse(WebException e)
		{
			if (e == null || e.Response == null) return null;
			try { using (var sr = new StreamReader(e.Response.GetResponseStream())) return sr.ReadToEnd(); }
			catch (Exception) { return null; }
		}

		/// <summary>
		/// Messages d'erreur PrestaShop contenus dans la réponse, sinon la réponse brute.
		/// </summary>
		internal static string ErrorMessages(string reponse)
		{
			if (string.IsNullOrEmpty(reponse)) return reponse;
			try
			{
				var doc = new XmlDocument();
				doc.LoadXml(reponse);
				var msgs = doc.SelectNodes("/prestashop/errors/error/message");
				if (msgs.Count == 0) return reponse;
				var s = "";
				foreach (XmlNode m in msgs) s += (s == "" ? "" : " ; ") + m.InnerText;
				return s;
			}
			catch (XmlException) { return reponse; }
		}

		static string BuildMessage(Exception e, PrestaShopRestObject objet, string reponse)
		{
			var msg = objet == null ? "Erreur PrestaShop : " + e.Message : string.Format("Erreur PrestaShop sur {0} : {1}", objet, e.Message);
			var detail = ErrorMessages(reponse);
			return string.IsNullOrEmpty(detail) ? msg : msg + " (" + detail + ")";
		}
	}
}

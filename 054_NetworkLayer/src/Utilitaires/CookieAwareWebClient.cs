using System;
using System.Net;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// WebClient qui garde les cookies de session entre les requêtes, avec délai d'attente et
	/// suivi des redirections réglables.
	/// </summary>
	public class CookieAwareWebClient : WebClient
	{
		public CookieContainer CookieContainer = new CookieContainer();
		/// <summary>Délai d'attente d'une requête en millisecondes</summary>
		public int TimeOut = 100000;
		public bool AllowAutoRedirect = true;

		private WebResponse _LastResponse = null;

		/// <summary>La dernière réponse reçue (statut, en-têtes)</summary>
		public HttpWebResponse LastResponse
		{
			get { return _LastResponse as HttpWebResponse; }
		}

		protected override WebRequest GetWebRequest(Uri Address)
		{
			WebRequest R = base.GetWebRequest(Address);
			HttpWebRequest H = R as HttpWebRequest;
			if (H != null)
			{
				H.CookieContainer = CookieContainer;
				H.AllowAutoRedirect = AllowAutoRedirect;
				H.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			}
			if (R != null) R.Timeout = TimeOut;
			return R;
		}

		protected override WebResponse GetWebResponse(WebRequest Request)
		{
			try
			{
				return _LastResponse = base.GetWebResponse(Request);
			}
			catch (WebException Except)
			{
				_LastResponse = Except.Response;
				throw;
			}
		}
	}
}

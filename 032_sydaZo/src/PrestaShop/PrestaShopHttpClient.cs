using System;
using System.Net;
using NetworkLayer.Utilitaires;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Client HTTP du webservice PrestaShop : délai de 10 minutes (listes complètes du catalogue) et
	/// requêtes sans « Expect: 100-continue », que des serveurs PHP refusent sur les PUT et POST.
	/// </summary>
	public class PrestaShopHttpClient : HttpClient
	{
		public PrestaShopHttpClient()
		{
			TimeOut = 600000;
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var wr = base.GetWebRequest(address);
			var hwr = wr as HttpWebRequest;
			if (hwr != null) hwr.ServicePoint.Expect100Continue = false;
			return wr;
		}
	}
}

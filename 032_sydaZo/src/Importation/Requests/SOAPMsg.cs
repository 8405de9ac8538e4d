using System.Collections.Generic;
using TemplateObjet;

namespace sydaZo.Importation.Requests
{
	/// <summary>
	/// Lot de demandes reçu d'un site (XML, chaque demande sous son type).
	/// </summary>
	public class SOAPMsg : SerializableXml<SOAPMsg>
	{
		public List<SOAPRequest> Requests = new List<SOAPRequest>();

		static SOAPMsg()
		{
			AddInheritance(typeof(SOAPRequestMembre));
			AddInheritance(typeof(SOAPRequestAddress));
		}
	}
}

using System.Text;
using RepGestionBase;

namespace sydaZo.Importation.Requests
{
	/// <summary>
	/// Une demande d'écriture envoyée par un site (client, adresse...) : Process l'applique à la base et rend
	/// le numéro de l'enregistrement écrit. IsFromPush : la demande vient du site lui-même.
	/// </summary>
	public abstract class SOAPRequest
	{
		public bool IsFromPush;
		public string IdSite;

		public void SetIdSite(string idSite) { IdSite = idSite; }

		/// <summary>
		/// Nom de la demande pour le journal (« Client Dupont »...).
		/// </summary>
		public abstract string HumanName();

		/// <summary>
		/// Applique la demande (par le réplicateur) ; une ligne de compte rendu est ajoutée à messages.
		/// </summary>
		public abstract string Process(ContexteMetier ctx, StringBuilder messages);
	}
}

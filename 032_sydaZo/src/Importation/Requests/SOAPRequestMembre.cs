using System;
using System.Text;
using GestionBase.ClassWrite;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace sydaZo.Importation.Requests
{
	/// <summary>
	/// Client d'un site : met à jour le membre NoMembre, ou celui dont l'adresse mail est OldMail, sinon crée
	/// une famille client (magasin du site) et son membre. Newsletter : mailing personnel ou aucun mailing.
	/// </summary>
	public class SOAPRequestMembre : SOAPRequest
	{
		public string NoMembre;
		public string Nom;
		public string Prenom;
		public string Mail;
		public string OldMail;
		public string Ident;
		public Sexe Sexe;
		public bool Newsletter;

		public override string HumanName() { return string.Format("Client {0} {1}", Nom, Prenom).Trim(); }

		public override string Process(ContexteMetier ctx, StringBuilder messages)
		{
			string no = NoMembre;
			if (string.IsNullOrEmpty(no) && !string.IsNullOrEmpty(OldMail))
				foreach (var n in SiteRequests.Read(ctx, "SELECT no_membre FROM membre WHERE LOWER(TRIM(mail)) = @mail AND quarantaine = 0 ORDER BY no_membre LIMIT 1", "@mail", OldMail.Trim().ToLower()))
					no = n.ToString();

			TFamilleClient famille = null;
			SQLDirectReader reader = new SQLDirectReader(ctx.Pool);
			reader.RawTraitement += delegate (SQLDirectReader Reader)
			{
				famille = string.IsNullOrEmpty(no) ? TFamilleClient.CreateFamilleClient() : TFamilleClient.CreateFamilleClientToMembre(no, Reader);
			};
			reader.Execute(ctx.ProgressTraitment);

			TMembre membre = famille.Membres[0];
			membre.Nom = Nom ?? "";
			membre.Prenom = Prenom ?? "";
			membre.Mail = Mail ?? "";
			membre.Ident = Ident ?? "";
			membre.Sexe = Sexe;
			membre.TypeMailingMembre = Newsletter ? TypeMailingMembre.MailingPerso : TypeMailingMembre.AucunMailing;
			if (famille.No_Interne == "")
			{
				famille.No_Magasin = SiteRequests.NoMagasinDuSite(ctx, IdSite).ToString();
				famille.Date_Create = DateTime.Now;
				// Un client du site n'a pas de carte : la carte neuve du membre n'est pas écrite.
				membre.Cartes.Clear();
			}
			NoReturns retour = ctx.SendToReplicateur(famille.InstructionWrite());
			if (string.IsNullOrEmpty(no)) no = retour.ReturnNo_Interne("membre");
			messages.AppendLine(string.Format("{0} : membre n°{1}", HumanName(), no));
			return no;
		}
	}
}

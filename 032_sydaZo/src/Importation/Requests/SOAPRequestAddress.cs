/*
 * Applies an address sent by a site. If `NoAdresse` is given, the stored address is loaded and
 * updated; otherwise a new address is built. The fields are overwritten, the record is written
 * through the replicator, and its number is returned.
 */
using System.Text;
using GestionBase.ClassWrite;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace sydaZo.Importation.Requests
{
	/// <summary>
	/// Adresse d'un client d'un site : met à jour l'adresse NoAdresse, sinon la crée pour le membre NoMembre.
	/// </summary>
	public class SOAPRequestAddress : SOAPRequest
	{
		public string NoAdresse;
		public string NoMembre;
		public string Libelle;
		public string RaisonSociale;
		public string Adresse1;
		public string Adresse2;
		public string Adresse3;
		public string CodePostal;
		public string Ville;
		public string Tel;
		public string NoPays;

		public override string HumanName() { return string.Format("Adresse {0} {1}", Libelle, Ville).Trim(); }

		public override string Process(ContexteMetier ctx, StringBuilder messages)
		{
			TAdresses adresse = null;
			SQLDirectReader reader = new SQLDirectReader(ctx.Pool);
			reader.RawTraitement += delegate (SQLDirectReader Reader)
			{
				// Runs inside the reader's callback, so `adresse` is set only once Execute has
				// run.
				adresse = string.IsNullOrEmpty(NoAdresse) ? new TAdresses() : TAdresses.CreateAdresses(NoAdresse, Reader);
			};
			reader.Execute(ctx.ProgressTraitment);

			// `NoMembre`, `RaisonSociale` and `NoPays` overwrite only when supplied, keeping
			// stored values; the other text fields turn null into "".
			if (!string.IsNullOrEmpty(NoMembre)) adresse.No_Membre = NoMembre;
			adresse.Libelle = Libelle ?? "";
			if (RaisonSociale != null) adresse.RaisonSociale = RaisonSociale;
			adresse.Adresse1 = Adresse1 ?? "";
			adresse.Adresse2 = Adresse2 ?? "";
			adresse.Adresse3 = Adresse3 ?? "";
			adresse.Code_Postal = CodePostal ?? "";
			adresse.Ville = Ville ?? "";
			adresse.Tel1 = Tel ?? "";
			if (!string.IsNullOrEmpty(NoPays)) adresse.No_Pays = NoPays;
			NoReturns retour = ctx.SendToReplicateur(adresse.InstructionWrite());
			// A new address takes its number from the replicator's return for "adresses"; an
			// update returns the given number.
			string no = string.IsNullOrEmpty(NoAdresse) ? retour.ReturnNo_Interne("adresses") : NoAdresse;
			messages.AppendLine(string.Format("{0} : adresse n°{1}", HumanName(), no));
			return no;
		}
	}
}

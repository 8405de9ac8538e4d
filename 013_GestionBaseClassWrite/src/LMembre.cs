using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	public class LFamilleClient : AFamilleClient { }

	public class LMembre : AMembre
	{
		[NonWrited]
		internal LFamilleClient _FamilleClient = new LFamilleClient();

		public LFamilleClient FamilleClient { get { return _FamilleClient; } }

		/// <summary>
		/// initialise l'objet a partir de la base de donnée
		/// </summary>
		/// <param name="Source">Requete du prefix</param>
		public static LMembre CreateToMembre(string No_Membre, SQLDirectReader Source)
		{
			var Membre = new LMembre { Traitment = Source };
			Membre.Read(string.Format("membre.no_membre = '{0}'", SqlTexte.Protege(No_Membre)));
			return Membre;
		}

		/// <summary>
		/// initialise l'objet a partir de la base de donnée
		/// </summary>
		/// <param name="Source">Requete du prefix</param>
		public static LMembre CreateToFamilleClient(string No_FamilleClient, SQLDirectReader Source)
		{
			var Membre = new LMembre { Traitment = Source };
			// Finds the family member flagged as chef.
			Membre.Read(string.Format("membre.no_familleclient = '{0}' AND membre.chef = 'true'", SqlTexte.Protege(No_FamilleClient)));
			return Membre;
		}

		/// <summary>
		/// initialise l'objet a partir de la base de donnée
		/// </summary>
		/// <param name="Source">Requete du prefix</param>
		public static LMembre CreateToVente(string No_EntVte, string N_Debit, SQLDirectReader Source)
		{
			var Membre = new LMembre { Traitment = Source };
			Membre.Read(string.Format("membre.no_membre in "));
			return Membre;
		}
	}
}

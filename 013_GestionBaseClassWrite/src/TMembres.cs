using GestionBase.ClassWrite.StuctureTable;
using RepCommon;

namespace GestionBase.ClassWrite
{
	public class TMembres : TClassWrites<TMembre>
	{
	}

	/// <summary>
	/// Membre d'une famille de clients, avec ses cartes (liste fille lue par no_membre).
	/// </summary>
	public class TMembre : AMembre
	{
		internal TCartes _Cartes = new TCartes();

		public TCartes Cartes
		{
			get { return _Cartes; }
		}

		/// <summary>
		/// Vrai : le mot de passe (motdepasse) est écrit avec le membre. Faux (par défaut) : il ne l'est qu'à la
		/// création du membre, une mise à jour n'écrase pas celui que le client a choisi.
		/// </summary>
		public bool ModifMotDePasse;

		public override void AutoFields(RepGestionBase.Replication.Fields Fields)
		{
			base.AutoFields(Fields);
			if (!ModifMotDePasse && No_Interne.Length > 0)
				Fields.RemoveAll(f => f.Name == "motdepasse");
		}

		/// <summary>
		/// Mailing du membre : bits 0 à 2 de flag.
		/// </summary>
		public TypeMailingMembre TypeMailingMembre
		{
			get { return (TypeMailingMembre)(_C_Flag & 7); }
			set { Change(ref _C_Flag, (_C_Flag & ~7) | (int)value); }
		}

		/// <summary>
		/// Nouveau membre, hors quarantaine, à écrire, avec une carte neuve (un code) que les importations
		/// remplissent (Cartes[0].CodeCartes[0]) ; sans code donné, son code-barres est calculé à l'écriture.
		/// </summary>
		public static TMembre CreateMembre()
		{
			var Membre = new TMembre();
			Membre.Cartes.Add(TCarte.CreateCarte());
			Membre.Quarantaine = RepCommon.TypeQuarantaine.Aucune;
			Membre._Modifier = true;
			return Membre;
		}
	}
}

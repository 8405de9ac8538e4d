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
		/// Mailing du membre : bits 0 à 2 de flag.
		/// </summary>
		public TypeMailingMembre TypeMailingMembre
		{
			get { return (TypeMailingMembre)(_C_Flag & 7); }
			set { Change(ref _C_Flag, (_C_Flag & ~7) | (int)value); }
		}

		/// <summary>
		/// Nouveau membre, hors quarantaine, à écrire.
		/// </summary>
		public static TMembre CreateMembre()
		{
			var Membre = new TMembre();
			Membre.Quarantaine = RepCommon.TypeQuarantaine.Aucune;
			Membre._Modifier = true;
			return Membre;
		}
	}
}

using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Class de type Write pour la table Modele
	/// </summary>
	public class LModele : AModele
	{
		/// <summary>
		/// Retourne le groupe de taxe
		/// </summary>
		public LGroupe_Taxe Groupe_Taxe { get { return _Groupe_Taxe; } }

		/// <summary>
		/// Retourne la sous famille
		/// </summary>
		public TSous_Famille Sous_Famille { get { return _Sous_Famille; } }
 

		/// <summary>
		/// The subfamily and tax group are loaded with the model and are never written with it.
		/// </summary>
		[NonWrited]
		internal TSous_Famille _Sous_Famille = new TSous_Famille();

        [NonWrited]
        internal LGroupe_Taxe _Groupe_Taxe = new LGroupe_Taxe();
	}
}

using GestionBase.ClassWrite.StuctureTable;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Sous-famille (RFS) d'un modèle, avec son groupe de taxes.
	/// </summary>
	public class TSous_Famille : ASous_Familles
	{
		[NonWrited]
		internal LGroupe_Taxe _Groupe_Taxe = new LGroupe_Taxe();

		public LGroupe_Taxe Groupe_Taxe
		{
			get { return _Groupe_Taxe; }
		}
	}
}

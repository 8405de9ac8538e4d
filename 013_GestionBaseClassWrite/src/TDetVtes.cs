namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Lignes de détail d'une vente (TLigVte), lues par no_ligvte.
	/// </summary>
	public class TDetVtes : TClassWrites<TDetVte>
	{
	}
}

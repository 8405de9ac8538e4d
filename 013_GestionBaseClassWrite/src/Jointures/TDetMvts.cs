namespace GestionBase.ClassWrite.Jointures
{
	/// <summary>
	/// Détails d'une ligne de mouvement (TLigMvt) : ceux de RDetMvt.
	/// </summary>
	public class TDetMvts : TClassWrites<TDetMvt>
	{
	}

	public class TDetMvt : RDetMvt
	{
	}
}

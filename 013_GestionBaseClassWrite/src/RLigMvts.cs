namespace GestionBase.ClassWrite
{
	public class RLigMvts : TClassWrites<RLigMvt>
	{
	}

	/// <summary>
	/// Ligne d'un mouvement de réception (REntMvt) avec ses détails ; PM demande le calcul du prix moyen.
	/// </summary>
	public class RLigMvt : ALigMvt
	{
		internal RDetMvts _DetMvts = new RDetMvts();
		public bool PM = false;

		public RDetMvts DetMvts
		{
			get { return _DetMvts; }
		}
	}
}

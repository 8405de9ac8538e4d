namespace GestionBase.ClassWrite
{
	public class TThemeModeles : TClassWrites<TThemeModele>
	{
	}

	/// <summary>
	/// Lien d'un modèle à un thème (table thememodele, réécrite en entier par le modèle).
	/// </summary>
	public class TThemeModele : TClassWrite
	{
		internal string _I_No_Theme = "";
		internal string _C_No_Modele = "";

		public string No_Theme
		{
			get { return _I_No_Theme; }
			set { Change(ref _I_No_Theme, value); }
		}

		public string No_Modele
		{
			get { return _C_No_Modele; }
		}
	}
}

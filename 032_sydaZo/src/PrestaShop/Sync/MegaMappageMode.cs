namespace sydaZo.PrestaShop.Sync
{
	/// <summary>
	/// Conduite de MegaMappageCategory.Set quand le numéro interne a déjà une valeur externe.
	/// </summary>
	public enum MegaMappageMode
	{
		/// <summary>
		/// La valeur externe existante est remplacée (une seule valeur par numéro interne).
		/// </summary>
		UpdateOnExist = 0,
	}
}

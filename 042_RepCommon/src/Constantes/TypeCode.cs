namespace RepCommon.Constantes
{
	/// <summary>
	/// Type d'un code article (colonne code.type)
	/// </summary>
	public enum TypeCode
	{
		EAN13 = 1,
		UPC = 2
	}
}

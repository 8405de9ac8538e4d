namespace RepCommon.Constantes
{
	/// <summary>
	/// Type d'un code article (colonne code.type)
	/// </summary>
	public enum TypeCode
	{
		EAN13 = 1,
		UPC = 2,
		// Les deux types des codes d'articles, sous les noms de leurs appelants (022, 029, 034).
		EAN = EAN13,
		EanCentrale = EAN13,
		EanHouse = UPC,
		CB = EAN13,
		AUTRE = UPC
	}
}

using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Une ligne lue par un exportateur : son numéro interne, sa date de modification et ses champs par alias
	/// (DBNull devient null).
	/// </summary>
	public class WorkData : Dictionary<string, object>
	{
		public long No;
		public string LastModif;
	}
}

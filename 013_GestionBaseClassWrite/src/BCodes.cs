using GestionBase.ClassWrite.StuctureTable;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
	public class BCodes : TClassWrites<BCode>
	{
		public BCodes()
		{
		}
	}

	/// <summary>
	/// In-store barcode: EAN-13 built from prefix 28, the id and a key.
	/// </summary>
	public class BCode : ACode
	{
		public AutoCodeBarres AutoCodeBarres { get { return _AutoCalCul[0] as AutoCodeBarres; } }

		public BCode()
		{
			_AutoCalCul = new AutoCalCul[] { 
				new AutoCodeBarres("28<id>______<key>", TTypeDeCode.CodeBarre, TTypeDeCode.EAN13)
			};

			_C_Type = (int)TTypeDeCode.CodeBarre;
			// Un code neuf s'écrit avec son bon, son numéro calculé à l'écriture ; un code lu ne l'est que modifié.
			_Modifier = true;
		}
	}

	/// <summary>
	/// Loyalty card code with prefix 27, written to the acode table.
	/// </summary>
	public class PCode : ACode
	{
		public AutoCodeBarres AutoCodeBarres { get { return _AutoCalCul[0] as AutoCodeBarres; } }

		public PCode()
		{
			_AutoCalCul = new AutoCalCul[] { 
				new AutoCodeBarres("27<id>______<key>", TTypeDeCode.CarteFidelite)
			};

			_C_Type = (int)TTypeDeCode.CarteFidelite;
			AliasTable = "acode";
		}
	}
}

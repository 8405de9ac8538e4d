/*
 * Defines TCode, an ACode whose single automatic calculation is an AutoCodeBarres built from a
 * fixed pattern and three barcode types, plus its collection TCodes.
 */
using TemplateObjet;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase;
namespace GestionBase.ClassWrite
{
	public class TCodes : TClassWrites<TCode>
	{
		public TCodes()
		{
		}
	}

	public class TCode : ACode
	{
		public AutoCodeBarres AutoCodeBarres
		{
			get
			{
				// Returns null if element 0 is not an AutoCodeBarres.
				return _AutoCalCul[0] as AutoCodeBarres;
			}
		}

		public TCode()
		{
			_AutoCalCul = new AutoCalCul[] { new AutoCodeBarres("29<id>______<key>", new TTypeDeCode[] { TTypeDeCode.CodeBarres_Cartes, TTypeDeCode.CodeBarres_Bon, TTypeDeCode.CodeBarres_Membre }) };
			// New codes default to type CodeBarres_Cartes.
			_C_Type = (int)RepCommon.TTypeDeCode.CodeBarres_Cartes;
		}
	}
}

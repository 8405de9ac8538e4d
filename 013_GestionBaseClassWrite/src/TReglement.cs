using System;
using RepCommon;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Mode de règlement : son comportement (flag, cf. ComportementReglement), ses libellés et sa monnaie, lue avec
	/// la parité valable à la date de vente.
	/// </summary>
	public partial class TReglement : TClassWrite
	{
		internal string _I_No_Reglement = "";
		internal int _C_Flag;
		internal string _C_Libelle = "";
		internal string _C_LibelleCourt = "";
		internal string _C_No_Monnaies = "%nil%";
		internal int _C_Quarantaine;
		internal string _C_Type_Reg = "";

		[NonWrited]
		internal LMonnaies _Monnaies = new LMonnaies();

		public TReglement()
		{
			_Monnaies.AliasTable = "mreg";
			_Monnaies.Parites.AliasTable = "preg";
		}

		public string No_Reglement { get { return _I_No_Reglement; } }
		public ComportementReglement ComportementReglement { get { return (ComportementReglement)_C_Flag; } set { Change(ref _C_Flag, (int)value); } }
		public string Libelle { get { return _C_Libelle; } set { Change(ref _C_Libelle, value); } }
		public string LibelleCourt { get { return _C_LibelleCourt; } set { Change(ref _C_LibelleCourt, value); } }
		public string No_Monnaies { get { return _C_No_Monnaies; } set { Change(ref _C_No_Monnaies, value); } }
		public TypeQuarantaine Quarantaine { get { return (TypeQuarantaine)_C_Quarantaine; } set { Change(ref _C_Quarantaine, (int)value); } }
		public string Type_Reg { get { return _C_Type_Reg; } set { Change(ref _C_Type_Reg, value); } }
		public LMonnaies Monnaies { get { return _Monnaies; } }

		/// <summary>
		/// Le règlement No_Reglement, sa monnaie avec la parité du jour Date_Vte.
		/// </summary>
		public static TReglement CreateOnReglement(string No_Reglement, DateTime Date_Vte, SQLDirectReader Source)
		{
			var Reglement = new TReglement { Traitment = Source };
			Reglement._Monnaies.Parites.Date_Ref = Date_Vte;
			Reglement.Read("reglement.no_reglement = '" + (No_Reglement ?? "").Replace("'", "''") + "'");
			return Reglement;
		}

		/// <summary>
		/// Le premier règlement en service dont le type de comportement (bits de MasqueType) est celui de CR.
		/// </summary>
		public static TReglement CreateOnCR(ComportementReglement CR, DateTime Date_Vte, SQLDirectReader Source)
		{
			var Reglement = new TReglement { Traitment = Source };
			Reglement._Monnaies.Parites.Date_Ref = Date_Vte;
			Reglement.Read(string.Format("(reglement.flag & {0}) = {1} AND reglement.quarantaine = 0", (int)ComportementReglement.MasqueType, (int)CR & (int)ComportementReglement.MasqueType));
			return Reglement;
		}
	}
}

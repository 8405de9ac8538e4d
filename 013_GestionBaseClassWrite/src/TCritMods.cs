/*
 * Declares a criterion list and its record, whose four child lists (levels 1 to 4) follow its
 * level keys: each level setter lowercases the value, passes it to Change, then copies the stored
 * field into the matching list's key.
 */
using GestionBase.ClassWrite.StuctureTable;

namespace GestionBase.ClassWrite
{
	public class TCritMods : TClassWrites<TCritMod>
	{
	}

	/// <summary>
	/// Critère d'un modèle avec ses niveaux 1 à 4 ; la clé d'un niveau suit celle du critère.
	/// </summary>
	public class TCritMod : ACritmod
	{
		[NonWrited] internal LNiveau1 _Niveau1 = new LNiveau1();
		[NonWrited] internal LNiveau2 _Niveau2 = new LNiveau2();
		[NonWrited] internal LNiveau3 _Niveau3 = new LNiveau3();
		[NonWrited] internal LNiveau4 _Niveau4 = new LNiveau4();

		public LNiveau1 Niveau1 { get { return _Niveau1; } }
		public LNiveau2 Niveau2 { get { return _Niveau2; } }
		public LNiveau3 Niveau3 { get { return _Niveau3; } }
		public LNiveau4 Niveau4 { get { return _Niveau4; } }

		public override string No_Niveau1
		{
			get { return _C_No_Niveau1; }
			// A null value throws in ToLower before Change runs; "AB" is stored and passed on as
			// "ab", so after this setter the child list and the criterion hold the same key.
			set { Change(ref _C_No_Niveau1, value.ToLower()); _Niveau1._I_No_Niveau1 = _C_No_Niveau1; }
		}

		public override string No_Niveau2
		{
			get { return _C_No_Niveau2; }
			set { Change(ref _C_No_Niveau2, value.ToLower()); _Niveau2._I_No_Niveau2 = _C_No_Niveau2; }
		}

		public override string No_Niveau3
		{
			get { return _C_No_Niveau3; }
			set { Change(ref _C_No_Niveau3, value.ToLower()); _Niveau3._I_No_Niveau3 = _C_No_Niveau3; }
		}

		public override string No_Niveau4
		{
			get { return _C_No_Niveau4; }
			set { Change(ref _C_No_Niveau4, value.ToLower()); _Niveau4._I_No_Niveau4 = _C_No_Niveau4; }
		}
	}
}

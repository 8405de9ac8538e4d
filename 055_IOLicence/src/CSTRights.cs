using System;
using System.Collections.Generic;

namespace IOLicence
{
	/// <summary>
	/// Un droit (ou une combinaison de droits par « | ») nommé. Un droit combiné n'est accordé
	/// que si chacun de ses droits l'est. None/Aucun/INTERNAL_NoRight n'exigent rien ; Interdit
	/// et InvalidRigthName ne sont jamais accordés.
	/// </summary>
	[Serializable]
	public partial struct CSTRights : IEquatable<CSTRights>
	{
		private readonly string[] _Names;

		private CSTRights(params string[] Names)
		{
			SortedSet<string> S = new SortedSet<string>(StringComparer.Ordinal);
			foreach (string N in Names)
				if (!string.IsNullOrEmpty(N)) S.Add(N);
			_Names = new string[S.Count];
			S.CopyTo(_Names);
		}

		/// <summary>
		/// Les noms des droits élémentaires (vide : aucun droit exigé)
		/// </summary>
		public string[] Names
		{
			get { return _Names == null ? new string[0] : (string[])_Names.Clone(); }
		}

		internal IEnumerable<string> NameList
		{
			get { return _Names ?? new string[0]; }
		}

		/// <summary>
		/// Le droit nommé (« Vente.MODIFQTEVTE », « A|B » pour une combinaison)
		/// </summary>
		public static CSTRights FromName(string Name)
		{
			return new CSTRights((Name ?? "").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
		}

		public static CSTRights operator |(CSTRights A, CSTRights B)
		{
			List<string> L = new List<string>(A.NameList);
			L.AddRange(B.NameList);
			return new CSTRights(L.ToArray());
		}

		public static bool operator ==(CSTRights A, CSTRights B) { return A.Equals(B); }
		public static bool operator !=(CSTRights A, CSTRights B) { return !A.Equals(B); }

		public bool Equals(CSTRights Other)
		{
			string[] A = _Names ?? new string[0], B = Other._Names ?? new string[0];
			if (A.Length != B.Length) return false;
			for (int i = 0; i < A.Length; i++)
				if (A[i] != B[i]) return false;
			return true;
		}

		public override bool Equals(object Obj)
		{
			return Obj is CSTRights && Equals((CSTRights)Obj);
		}

		public override int GetHashCode()
		{
			int H = 17;
			foreach (string N in NameList) H = H * 31 + N.GetHashCode();
			return H;
		}

		public override string ToString()
		{
			return string.Join("|", NameList);
		}
	}
}

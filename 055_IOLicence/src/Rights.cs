using System;
using System.Collections.Generic;
using System.Text;

namespace IOLicence
{
	/// <summary>
	/// Les droits d'un utilisateur. Forme texte : noms de droits séparés par des virgules,
	/// « CST_ALL » pour tous les droits, « -Nom » pour un droit retiré.
	/// </summary>
	[Serializable]
	public class Rights
	{
		public const string AllRights = "CST_ALL";

		private bool _All;
		private readonly HashSet<string> _Granted = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<string> _Denied = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>
		/// All : tous les droits accordés (sauf ceux qui ne le sont jamais)
		/// </summary>
		public Rights(bool All)
		{
			_All = All;
		}

		public bool IsAll { get { return _All; } }

		public static Rights FromString(string Text, bool All)
		{
			Rights R = new Rights(All);
			foreach (string Item in (Text ?? "").Split(new char[] { ',', ';', '\r', '\n', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (Item == AllRights || Item == "*")
					R._All = true;
				else if (Item[0] == '-')
					R[CSTRights.FromName(Item.Substring(1))] = false;
				else
					R[CSTRights.FromName(Item)] = true;
			}
			return R;
		}

		private static bool NeverGranted(string Name)
		{
			return Name == "Interdit" || Name == "InvalidRigthName";
		}

		private bool HasName(string Name)
		{
			if (NeverGranted(Name) || _Denied.Contains(Name)) return false;
			return _All || _Granted.Contains(Name);
		}

		/// <summary>
		/// Un droit combiné est accordé si chacun de ses droits élémentaires l'est
		/// </summary>
		public bool this[CSTRights Right]
		{
			get
			{
				foreach (string N in Right.NameList)
					if (!HasName(N)) return false;
				return true;
			}
			set
			{
				foreach (string N in Right.NameList)
				{
					if (N == AllRights)
					{
						_All = value;
						continue;
					}
					if (value)
					{
						_Denied.Remove(N);
						_Granted.Add(N);
					}
					else
					{
						_Granted.Remove(N);
						_Denied.Add(N);
					}
				}
			}
		}

		public bool ContainsAll(params CSTRights[] Needed)
		{
			if (Needed == null) return true;
			foreach (CSTRights R in Needed)
				if (!this[R]) return false;
			return true;
		}

		public override string ToString()
		{
			List<string> L = new List<string>();
			if (_All) L.Add(AllRights);
			List<string> G = new List<string>(_Granted);
			G.Sort(StringComparer.Ordinal);
			L.AddRange(G);
			List<string> D = new List<string>(_Denied);
			D.Sort(StringComparer.Ordinal);
			foreach (string N in D) L.Add("-" + N);
			return string.Join(",", L);
		}
	}
}

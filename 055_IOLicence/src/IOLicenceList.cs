using System;
using System.Collections.Generic;

namespace IOLicence
{
	/// <summary>
	/// Une liste nommée de valeurs autorisées par la licence (numéros de série d'appareils...)
	/// </summary>
	public class IOLicenceList
	{
		public readonly string Name;
		public readonly List<string> Values = new List<string>();

		public IOLicenceList(string Name)
		{
			this.Name = Name;
		}
	}

	/// <summary>
	/// Les listes d'une licence
	/// </summary>
	public class IOLicenceLists
	{
		private readonly Dictionary<string, IOLicenceList> _Lists = new Dictionary<string, IOLicenceList>(StringComparer.OrdinalIgnoreCase);

		internal void Add(IOLicenceList List)
		{
			_Lists[List.Name] = List;
		}

		/// <summary>
		/// La liste nommée ou null si la licence ne l'a pas
		/// </summary>
		public IOLicenceList GetList(string Name)
		{
			IOLicenceList L;
			return _Lists.TryGetValue(Name, out L) ? L : null;
		}

		public int Count { get { return _Lists.Count; } }
	}
}

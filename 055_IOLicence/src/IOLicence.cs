/*
 * Builds a licence from its XML text and answers option queries against it. Construction goes only
 * through CreateLicenceFromString, since the constructor is private, and the fields are filled
 * there once. HaveOption, ContainsAll, GetOption and GetValueInt32 all check IsExpired first, so
 * an expired licence reports no options. Lists is not gated by expiry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace IOLicence
{
	/// <summary>
	/// La licence d'un service, lue depuis son texte XML :
	/// &lt;licence id="" name="" passphrase="" magasins="" expire="aaaa-mm-jj"&gt;
	///   &lt;option name="" value=""/&gt; &lt;list name=""&gt;&lt;value&gt;...&lt;/value&gt;&lt;/list&gt;
	/// &lt;/licence&gt;
	/// Une licence expirée ne donne plus aucune option.
	/// </summary>
	public class IOLicence
	{
		private string _Name = "";
		private string _LicenceID = "";
		private string _Passphrase = "";
		private int _Magasins = 0;
		/// <summary>
		/// Stays at MaxValue when the expire attribute is absent, so such a licence never expires.
		/// </summary>
		private DateTime _Expiration = DateTime.MaxValue;
		private readonly Dictionary<IOLicenceOptions, string> _Options = new Dictionary<IOLicenceOptions, string>();
		private readonly IOLicenceLists _Lists = new IOLicenceLists();

		private IOLicence() { }

		public string Name { get { return _Name; } }
		public string LicenceID { get { return _LicenceID; } }
		public string Passphrase { get { return _Passphrase; } }
		/// <summary>Nombre de magasins couverts</summary>
		public int Magasins { get { return _Magasins; } }
		public DateTime Expiration { get { return _Expiration; } }
		public IOLicenceLists Lists { get { return _Lists; } }

		public bool IsExpired
		{
			// Only the dates are compared, so the licence is still valid for the whole of its
			// expiry day.
			get { return DateTime.Now.Date > _Expiration; }
		}

		public static IOLicence CreateLicenceFromString(string Text)
		{
			if (string.IsNullOrEmpty(Text))
				throw new FormatException("Licence vide");
			XmlDocument X = new XmlDocument();
			// With no resolver, external DTDs and entities in the text are not fetched.
			X.XmlResolver = null;
			X.LoadXml(Text);
			XmlElement Root = X.DocumentElement;
			if (Root == null || Root.Name != "licence")
				throw new FormatException("Ce texte n'est pas une licence");
			IOLicence L = new IOLicence();
			L._LicenceID = Root.GetAttribute("id");
			if (L._LicenceID == "")
				throw new FormatException("Licence sans identifiant");
			L._Name = Root.GetAttribute("name");
			L._Passphrase = Root.GetAttribute("passphrase");
			if (Root.HasAttribute("magasins"))
				L._Magasins = int.Parse(Root.GetAttribute("magasins"), CultureInfo.InvariantCulture);
			if (Root.HasAttribute("expire"))
				L._Expiration = DateTime.ParseExact(Root.GetAttribute("expire"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
			foreach (XmlElement E in Root.SelectNodes("option"))
			{
				IOLicenceOptions Opt;
				if (Enum.TryParse(E.GetAttribute("name"), out Opt)) // Option inconnue de cette version : ignorée
					L._Options[Opt] = E.HasAttribute("value") ? E.GetAttribute("value") : E.InnerText;
			}
			foreach (XmlElement E in Root.SelectNodes("list"))
			{
				IOLicenceList List = new IOLicenceList(E.GetAttribute("name"));
				foreach (XmlElement V in E.SelectNodes("value")) List.Values.Add(V.InnerText);
				// Names are matched case-insensitively, so a later list with the same name
				// replaces the earlier one.
				L._Lists.Add(List);
			}
			return L;
		}

		public bool HaveOption(IOLicenceOptions Option)
		{
			return !IsExpired && _Options.ContainsKey(Option);
		}

		/// <summary>
		/// Toutes les options sont présentes (et la licence en cours de validité)
		/// </summary>
		public bool ContainsAll(params IOLicenceOptions[] Options)
		{
			if (IsExpired) return false;
			// A null array counts as satisfied, but only while the licence is unexpired.
			if (Options == null) return true;
			foreach (IOLicenceOptions O in Options)
				if (!_Options.ContainsKey(O)) return false;
			return true;
		}

		/// <summary>
		/// La valeur de l'option, "" si la licence ne l'a pas
		/// </summary>
		public string GetOption(IOLicenceOptions Option)
		{
			string V;
			if (!HaveOption(Option) || !_Options.TryGetValue(Option, out V)) return "";
			return V;
		}

		public int GetValueInt32(IOLicenceOptions Option, int Default)
		{
			int V;
			// Option "12" gives 12. An absent option, an expired licence or a value like "abc"
			// gives Default.
			return int.TryParse(GetOption(Option), NumberStyles.Integer, CultureInfo.InvariantCulture, out V) ? V : Default;
		}
	}
}

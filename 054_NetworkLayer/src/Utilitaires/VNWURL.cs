using System;
using System.Text;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Adresse réseau « protocole://utilisateur:motdepasse@hôte:port/chemin ».
	/// Pour le protocole file, tout ce qui suit « file:// » est le chemin.
	/// </summary>
	[Serializable]
	public class VNWURL
	{
		public string Protocol = "";
		public string User = "";
		public string Password = "";
		public string Host = "";
		public ushort Port = 0;
		public string Path = "";

		public VNWURL() { }

		public static VNWURL FromString(string Url)
		{
			if (Url == null)
				throw new ArgumentNullException("Url");
			VNWURL U = new VNWURL();
			string Rest = Url.Trim();
			// Without "://" the protocol stays empty and the whole text is read as authority and
			// path, so "h:21/dir" gives Host "h", Port 21 and Path "dir".
			int PSep = Rest.IndexOf("://", StringComparison.Ordinal);
			if (PSep >= 0)
			{
				U.Protocol = Rest.Substring(0, PSep);
				Rest = Rest.Substring(PSep + 3);
			}
			if (U.Protocol.ToLower() == "file")
			{
				U.Path = Uri.UnescapeDataString(Rest);
				return U;
			}
			int Slash = Rest.IndexOf('/');
			string Authority = Slash < 0 ? Rest : Rest.Substring(0, Slash);
			if (Slash >= 0) U.Path = Uri.UnescapeDataString(Rest.Substring(Slash + 1));
			// Taking the last '@' lets an unescaped '@' in the password survive: "u:p@ss@h" gives
			// credentials "u:p@ss" and host "h".
			int At = Authority.LastIndexOf('@');
			if (At >= 0)
			{
				string Credentials = Authority.Substring(0, At);
				Authority = Authority.Substring(At + 1);
				int Colon = Credentials.IndexOf(':');
				if (Colon >= 0)
				{
					U.User = Uri.UnescapeDataString(Credentials.Substring(0, Colon));
					U.Password = Uri.UnescapeDataString(Credentials.Substring(Colon + 1));
				}
				else
					U.User = Uri.UnescapeDataString(Credentials);
			}
			string PortText = null;
			if (Authority.StartsWith("["))
			{ // IPv6 : [adresse]:port
				int End = Authority.IndexOf(']');
				if (End < 0) throw new FormatException("Adresse IPv6 non fermée : " + Url);
				U.Host = Authority.Substring(1, End - 1);
				if (End + 1 < Authority.Length && Authority[End + 1] == ':') PortText = Authority.Substring(End + 2);
			}
			else
			{
				// The last colon separates host from port, so "h:2121" yields Host "h" and Port
				// 2121.
				int Colon = Authority.LastIndexOf(':');
				if (Colon >= 0)
				{
					U.Host = Authority.Substring(0, Colon);
					PortText = Authority.Substring(Colon + 1);
				}
				else
					U.Host = Authority;
			}
			if (!string.IsNullOrEmpty(PortText))
			{
				ushort P;
				// Non-numeric text or a value above 65535 fails ushort parsing and raises
				// FormatException. An empty text after the colon leaves Port at 0.
				if (!ushort.TryParse(PortText, out P))
					throw new FormatException("Port invalide dans l'adresse : " + Url);
				U.Port = P;
			}
			return U;
		}

		private static string Escape(string S)
		{
			return Uri.EscapeDataString(S ?? "");
		}

		public override string ToString()
		{
			StringBuilder SB = new StringBuilder();
			if (!string.IsNullOrEmpty(Protocol))
				SB.Append(Protocol).Append("://");
			if (Protocol != null && Protocol.ToLower() == "file")
				return SB.Append(Path).ToString();
			if (!string.IsNullOrEmpty(User) || !string.IsNullOrEmpty(Password))
			{
				SB.Append(Escape(User));
				if (!string.IsNullOrEmpty(Password)) SB.Append(':').Append(Escape(Password));
				SB.Append('@');
			}
			// A host containing a colon is taken as IPv6 and put back in brackets, so FromString
			// can read it again.
			SB.Append(Host != null && Host.Contains(":") ? "[" + Host + "]" : Host);
			if (Port > 0) SB.Append(':').Append(Port);
			if (!string.IsNullOrEmpty(Path))
			{
				SB.Append('/');
				// Each segment is escaped separately so the slashes stay separators. FromString
				// unescapes the whole path in one step.
				string[] Parts = Path.Split('/');
				for (int i = 0; i < Parts.Length; i++) Parts[i] = Escape(Parts[i]);
				SB.Append(string.Join("/", Parts));
			}
			return SB.ToString();
		}
	}
}

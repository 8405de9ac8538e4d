using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using TemplateObjet;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Client HTTP des services : session, téléchargements avec reprise et nouvelles tentatives,
	/// envoi de fichiers.
	/// </summary>
	public class HttpClient : CookieAwareWebClient
	{
		/// <summary>
		/// Un fichier téléchargé (ou décrit par le serveur)
		/// </summary>
		public class DownloadedFile
		{
			/// <summary>Nom du fichier donné par le serveur</summary>
			public string FileName = "";
			/// <summary>Chemin local où il a été écrit</summary>
			public string LocalFilename = "";
			public long Size = -1;
		}

		public int BufferSize = 65536;
		/// <summary>Session des services web, ajoutée à chaque adresse (sessionId=)</summary>
		public string PolarisSessionID = null;

		public HttpClient()
		{
			Encoding = System.Text.Encoding.UTF8;
		}

		public void SetCredentials(string Host, string User, string Password)
		{
			Credentials = new NetworkCredential(User, Password, "");
		}

		private Uri BuildUri(string Url)
		{
			Uri U = (BaseAddress != null && BaseAddress != "" && !Url.Contains("://")) ? new Uri(new Uri(BaseAddress), Url) : new Uri(Url);
			if (!string.IsNullOrEmpty(PolarisSessionID) && U.Query.IndexOf("sessionId=", StringComparison.Ordinal) < 0)
				U = new Uri(U.AbsoluteUri + (U.Query.Length > 0 ? "&" : "?") + "sessionId=" + Uri.EscapeDataString(PolarisSessionID));
			return U;
		}

		protected override WebRequest GetWebRequest(Uri Address)
		{
			if (!string.IsNullOrEmpty(PolarisSessionID) && Address.Query.IndexOf("sessionId=", StringComparison.Ordinal) < 0)
				Address = new Uri(Address.AbsoluteUri + (Address.Query.Length > 0 ? "&" : "?") + "sessionId=" + Uri.EscapeDataString(PolarisSessionID));
			return base.GetWebRequest(Address);
		}

		/// <summary>
		/// La requête HTTP préparée (cookies, session, délais) pour l'adresse
		/// </summary>
		public HttpWebRequest GetWebRequest(string Url)
		{
			HttpWebRequest R = (HttpWebRequest)GetWebRequest(BuildUri(Url));
			R.Method = "GET"; // sous Mono, la requête reprendrait le verbe du dernier envoi du client (DELETE, PUT...)
			if (Credentials != null) R.Credentials = Credentials;
			foreach (string K in Headers.AllKeys) R.Headers[K] = Headers[K];
			return R;
		}

		private static string ServerFileName(WebResponse Resp, Uri Url)
		{
			string CD = Resp.Headers["Content-Disposition"];
			if (CD != null)
			{
				Match M = Regex.Match(CD, "filename\\*?=\"?(?:UTF-8'')?(?<f>[^\";]+)\"?", RegexOptions.IgnoreCase);
				if (M.Success) return Path.GetFileName(Uri.UnescapeDataString(M.Groups["f"].Value));
			}
			string Last = Path.GetFileName(Resp.ResponseUri.AbsolutePath);
			return Last != "" ? Uri.UnescapeDataString(Last) : Path.GetFileName(Url.AbsolutePath);
		}

		/// <summary>
		/// Le nom et la taille du fichier à cette adresse (requête HEAD)
		/// </summary>
		public static DownloadedFile GetFileInfos(string Url)
		{
			HttpWebRequest R = (HttpWebRequest)WebRequest.Create(Url);
			R.Method = "HEAD";
			using (WebResponse Resp = R.GetResponse())
			{
				return new DownloadedFile { FileName = ServerFileName(Resp, new Uri(Url)), Size = Resp.ContentLength };
			}
		}

		/// <summary>
		/// Requête HEAD (identifiants et session du client) : la réponse, à fermer ; WebException si le
		/// serveur répond une erreur (404 compris).
		/// </summary>
		public WebResponse Head(string Url)
		{
			HttpWebRequest R = GetWebRequest(Url);
			R.Method = "HEAD";
			return R.GetResponse();
		}

		private static bool IsFatal(WebException Except)
		{
			HttpWebResponse H = Except.Response as HttpWebResponse;
			return H != null && (H.StatusCode == HttpStatusCode.NotFound || H.StatusCode == HttpStatusCode.Forbidden || H.StatusCode == HttpStatusCode.Unauthorized);
		}

		/// <summary>
		/// Télécharge l'adresse. OutPath : un dossier existant (le fichier y prend le nom donné par
		/// le serveur), un chemin de fichier, ou null (fichier temporaire). Avec Resume, un
		/// téléchargement interrompu reprend où il s'est arrêté (fichier « .part »).
		/// </summary>
		public DownloadedFile Download(ProgressTraitment Traitment, string Url, string OutPath = null, bool Resume = true, int MaxRetries = 10)
		{
			Uri U = BuildUri(Url);
			string Part = (OutPath != null && !Directory.Exists(OutPath) ? OutPath : Path.Combine(Path.GetTempPath(), "dl-" + Math.Abs(U.AbsoluteUri.GetHashCode()).ToString("x"))) + ".part";
			while (true)
			{
				try
				{
					if (Traitment != null) Traitment.CancelCheck();
					long Start = (Resume && File.Exists(Part)) ? new FileInfo(Part).Length : 0;
					HttpWebRequest R = GetWebRequest(U.AbsoluteUri);
					if (Start > 0) R.AddRange(Start);
					using (HttpWebResponse Resp = (HttpWebResponse)R.GetResponse())
					{
						bool Partial = Resp.StatusCode == HttpStatusCode.PartialContent;
						long Total = Resp.ContentLength < 0 ? -1 : Resp.ContentLength + (Partial ? Start : 0);
						if (Traitment != null && Total > 0) Traitment.Stats.CurrentNbToDo = Total;
						using (Stream In = Resp.GetResponseStream())
						using (FileStream Out = new FileStream(Part, Partial ? FileMode.Append : FileMode.Create, FileAccess.Write))
						{
							byte[] Buffer = new byte[BufferSize];
							int N;
							while ((N = In.Read(Buffer, 0, Buffer.Length)) > 0)
							{
								Out.Write(Buffer, 0, N);
								if (Traitment != null)
								{
									Traitment.CancelCheck();
									if (Total > 0) Traitment.Stats.CurrentNbMade = Out.Length;
								}
							}
						}
						DownloadedFile F = new DownloadedFile();
						F.FileName = ServerFileName(Resp, U);
						F.LocalFilename = OutPath == null ? Path.GetTempFileName() : (Directory.Exists(OutPath) ? Path.Combine(OutPath, F.FileName) : OutPath);
						if (File.Exists(F.LocalFilename)) File.Delete(F.LocalFilename);
						File.Move(Part, F.LocalFilename);
						F.Size = new FileInfo(F.LocalFilename).Length;
						if (Total >= 0 && F.Size != Total)
							throw new IOException(LoadResources.LoadPack.StringFormat("Téléchargement incomplet de «{0}» : {1} octets sur {2}", F.FileName, F.Size, Total));
						return F;
					}
				}
				catch (WebException Except)
				{
					if (IsFatal(Except) || MaxRetries-- <= 0) throw;
				}
				catch (IOException)
				{
					if (MaxRetries-- <= 0) throw;
				}
				if (Traitment != null) Traitment.CancelableSleep(1000); else System.Threading.Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Télécharge l'adresse ; une archive zip est dépliée dans OutPath (dossier) et chacun de
		/// ses fichiers est rendu, tout autre contenu est un seul fichier.
		/// </summary>
		public DownloadedFile[] DownloadMultiFiles(ProgressTraitment Traitment, string Url, string OutPath = null, bool Resume = true, int MaxRetries = 10)
		{
			string Dir = OutPath ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Dir);
			DownloadedFile Archive = Download(Traitment, Url, Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".download"), Resume, MaxRetries);
			bool IsZip;
			using (FileStream FS = File.OpenRead(Archive.LocalFilename))
			{
				byte[] Sig = new byte[4];
				IsZip = FS.Read(Sig, 0, 4) == 4 && Sig[0] == 'P' && Sig[1] == 'K' && Sig[2] == 3 && Sig[3] == 4;
			}
			List<DownloadedFile> Files = new List<DownloadedFile>();
			if (!IsZip)
			{
				string Final = Path.Combine(Dir, Archive.FileName);
				if (File.Exists(Final)) File.Delete(Final);
				File.Move(Archive.LocalFilename, Final);
				Archive.LocalFilename = Final;
				Files.Add(Archive);
				return Files.ToArray();
			}
			try
			{
				using (ZipFile Z = new ZipFile(Archive.LocalFilename))
				{
					string Root = Path.GetFullPath(Dir);
					foreach (ZipEntry E in Z)
					{
						if (!E.IsFile) continue;
						string Target = Path.GetFullPath(Path.Combine(Dir, E.Name));
						if (!Target.StartsWith(Root, StringComparison.Ordinal))
							throw new IOException("Chemin d'archive hors du dossier : " + E.Name);
						Directory.CreateDirectory(Path.GetDirectoryName(Target));
						using (Stream In = Z.GetInputStream(E))
						using (FileStream Out = File.Create(Target))
							In.CopyTo(Out);
						Files.Add(new DownloadedFile { FileName = E.Name, LocalFilename = Target, Size = E.Size });
					}
				}
			}
			finally
			{
				File.Delete(Archive.LocalFilename);
			}
			return Files.ToArray();
		}

		/// <summary>
		/// Envoie Size octets du flux (tout le reste si Size &lt; 0) ; rend la réponse du serveur
		/// (l'empreinte MD5 du fichier reçu)
		/// </summary>
		public string Upload(ProgressTraitment Traitment, string Url, Stream Source, long Size)
		{
			HttpWebRequest R = GetWebRequest(Url);
			R.Method = "POST";
			R.ContentType = "application/octet-stream";
			R.AllowWriteStreamBuffering = false;
			if (Size >= 0) R.ContentLength = Size; else R.SendChunked = true;
			if (Traitment != null && Size > 0) Traitment.Stats.CurrentNbToDo = Size;
			using (Stream Out = R.GetRequestStream())
			{
				byte[] Buffer = new byte[BufferSize];
				long Sent = 0;
				while (Size < 0 || Sent < Size)
				{
					int N = Source.Read(Buffer, 0, Size < 0 ? Buffer.Length : (int)Math.Min(Buffer.Length, Size - Sent));
					if (N <= 0) break;
					Out.Write(Buffer, 0, N);
					Sent += N;
					if (Traitment != null)
					{
						Traitment.CancelCheck();
						if (Size > 0) Traitment.Stats.CurrentNbMade = Sent;
					}
				}
			}
			using (WebResponse Resp = R.GetResponse())
			using (StreamReader SR = new StreamReader(Resp.GetResponseStream()))
				return SR.ReadToEnd().Trim();
		}
	}
}

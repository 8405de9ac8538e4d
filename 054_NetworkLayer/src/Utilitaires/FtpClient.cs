/*
 * Wraps FtpWebRequest to list, download, upload and delete files in one remote folder. Each
 * operation builds a fresh request through CreateRequest and sends it through Execute.
 * CreateRequest derives passive mode and TLS from the URL protocol and takes a path resolved by
 * RemotePath. Execute turns a 421 reply into ServiceFullException. Login must succeed first,
 * because it sets the flag that CheckLogged requires; Close clears that flag. All requests share
 * one connection group unique to the instance, so Close can shut this client's kept-alive
 * connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using LoadResources;
using NetworkLayer.Comm.Streams;
using TemplateObjet;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Client FTP des tâches d'échange. Protocoles de URL : ftp (actif), pftp (passif), ftps et
	/// pftps (TLS explicite). Un nom distant commençant par « / » (ou égal à URL.Path) part de la
	/// racine, tout autre nom est pris dans le dossier URL.Path.
	/// </summary>
	public class FtpClient
	{
		public class ServiceFullException : Exception
		{
			public ServiceFullException(Exception Inner) : base(LoadPack.Translate("Le serveur FTP n'accepte plus de connexion pour le moment"), Inner) { }
		}

		public class GetTmpFileEventArgs : EventArgs
		{
			/// <summary>Le fichier temporaire à utiliser ("" : au choix du client)</summary>
			public string TmpFilename = "";
		}
		public delegate void GetTmpFileEventHandler(object Source, GetTmpFileEventArgs Args);

		public class DownloadProgressEventArgs : EventArgs
		{
			public readonly string RemoteFile;
			public readonly long Received;
			public readonly long Size;
			/// <summary>Avancement en pourcentage (0 si la taille est inconnue)</summary>
			public readonly float PercentProgress;

			internal DownloadProgressEventArgs(string RemoteFile, long Received, long Size)
			{
				this.RemoteFile = RemoteFile;
				this.Received = Received;
				this.Size = Size;
				// Percent of the announced size: 512 bytes received of 2048 gives 25, and an
				// unknown size of -1 gives 0.
				PercentProgress = Size > 0 ? Received * 100f / Size : 0;
			}
		}
		public delegate void DownloadProgressEventHandler(FtpClient Source, DownloadProgressEventArgs Args);

		public event GetTmpFileEventHandler GetTmpFileEvent;
		public event DownloadProgressEventHandler DownloadProgress;

		public VNWURL URL = new VNWURL();
		public VNWURL Proxy = null;
		public ResumeTransfertCapability ResumePoint = null;
		public int BufferSize = 16384;
		public int TimeOut = 60000;

		private readonly string _ConnectionGroup = "ftp-" + Guid.NewGuid().ToString("N");
		private bool _Logged = false;

		public FtpClient(VNWURL Proxy)
		{
			this.Proxy = Proxy;
		}

		private string Protocol { get { return (URL.Protocol ?? "").ToLower(); } }

		private string RemotePath(string Remote)
		{
			// With URL.Path "/in/": null gives "in", "a.txt" gives "in/a.txt" and "/x/b.txt" gives
			// "x/b.txt". The leading slash is dropped because CreateRequest adds it back.
			string Dir = (URL.Path ?? "").Trim('/');
			if (Remote == null || Remote == "") return Dir;
			if (Remote.StartsWith("/") || Remote == URL.Path) return Remote.TrimStart('/');
			return Dir == "" ? Remote : Dir + "/" + Remote;
		}

		private FtpWebRequest CreateRequest(string Path, string Method)
		{
			if (Protocol != "ftp" && Protocol != "pftp" && Protocol != "ftps" && Protocol != "pftps")
				throw new NotSupportedException(LoadPack.StringFormat("Protocole «{0}» non géré par le client FTP", URL.Protocol));
			// The URI scheme is always ftp, and TLS is requested through EnableSsl instead. Port 0
			// means the default port 21.
			UriBuilder UB = new UriBuilder("ftp", URL.Host, URL.Port > 0 ? URL.Port : 21);
			UB.Path = "/" + Path;
			FtpWebRequest R = (FtpWebRequest)WebRequest.Create(UB.Uri);
			R.Method = Method;
			// An empty user name logs in as anonymous with the given password.
			R.Credentials = new NetworkCredential(URL.User == "" ? "anonymous" : URL.User, URL.Password);
			// The protocol name encodes the mode: a leading 'p' selects passive and a trailing 's'
			// selects TLS, so "pftps" is passive with TLS and "ftp" is active in clear.
			R.UsePassive = Protocol.StartsWith("p");
			R.EnableSsl = Protocol.EndsWith("s");
			R.UseBinary = true;
			R.KeepAlive = true;
			R.Timeout = TimeOut;
			R.ConnectionGroupName = _ConnectionGroup;
			if (Proxy != null && !string.IsNullOrEmpty(Proxy.Host))
			{
				// Without a port the proxy defaults to 8080; with no proxy host, Proxy is set to
				// null so that the request goes direct.
				WebProxy P = new WebProxy(Proxy.Host, Proxy.Port > 0 ? Proxy.Port : 8080);
				if (Proxy.User != "") P.Credentials = new NetworkCredential(Proxy.User, Proxy.Password);
				R.Proxy = P;
			}
			else
				R.Proxy = null;
			return R;
		}

		private FtpWebResponse Execute(FtpWebRequest R)
		{
			try
			{
				return (FtpWebResponse)R.GetResponse();
			}
			catch (WebException Except)
			{
				FtpWebResponse F = Except.Response as FtpWebResponse;
				// A 421 reply (ServiceNotAvailable) is reported separately so callers can tell a
				// full server from other failures; every other error is rethrown unchanged.
				if (F != null && F.StatusCode == FtpStatusCode.ServiceNotAvailable)
					throw new ServiceFullException(Except);
				throw;
			}
		}

		private void CheckLogged()
		{
			if (!_Logged)
				throw new InvalidOperationException(LoadPack.Translate("Client FTP non connecté"));
		}

		/// <summary>
		/// Ouvre la session : vérifie l'accès au dossier URL.Path
		/// </summary>
		public void Login(ProgressTraitment Traitment)
		{
			if (Traitment != null) Traitment.CancelCheck();
			// A PWD request is sent only to check the connection and the credentials, and its
			// response is discarded at once.
			using (Execute(CreateRequest(RemotePath(null), WebRequestMethods.Ftp.PrintWorkingDirectory))) { }
			_Logged = true;
		}

		/// <summary>
		/// Les noms des fichiers du dossier URL.Path
		/// </summary>
		public string[] GetFileList(ProgressTraitment Traitment)
		{
			CheckLogged();
			if (Traitment != null) Traitment.CancelCheck();
			string Dir = RemotePath(null);
			List<string> L = new List<string>();
			// The trailing slash targets the folder's contents; an empty Dir lists the path "/".
			using (FtpWebResponse Resp = Execute(CreateRequest(Dir == "" ? "" : Dir + "/", WebRequestMethods.Ftp.ListDirectory)))
			using (StreamReader SR = new StreamReader(Resp.GetResponseStream()))
			{
				string Line;
				while ((Line = SR.ReadLine()) != null)
				{
					Line = Line.Trim();
					if (Line == "" || Line == "." || Line == "..") continue;
					// Only the part after the last '/' is kept, for servers that return paths, and
					// "." and ".." are skipped.
					L.Add(Line.Substring(Line.LastIndexOf('/') + 1));
				}
			}
			return L.ToArray();
		}

		/// <summary>
		/// Les noms des fichiers du dossier URL.Path qui répondent au masque (* et ?, sans
		/// distinction de casse ; comme sous Windows, « .* » final admet aussi un nom sans extension)
		/// </summary>
		public string[] GetFileList(ProgressTraitment Traitment, string Masque)
		{
			// Regex.Escape turns * and ? into \* and \?, which become .* and . here. For "*.*"
			// this gives ".*\..*", and the next line rewrites it to ".*(\..*)?" so that "README"
			// also matches.
			string Motif = System.Text.RegularExpressions.Regex.Escape(Masque).Replace("\\*", ".*").Replace("\\?", ".");
			if (Motif.EndsWith("\\..*")) Motif = Motif.Substring(0, Motif.Length - 4) + "(\\..*)?";
			System.Text.RegularExpressions.Regex R = new System.Text.RegularExpressions.Regex("^" + Motif + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			return Array.FindAll(GetFileList(Traitment), n => R.IsMatch(n));
		}

		/// <summary>
		/// Télécharge le fichier distant vers LocalFile, par un fichier temporaire ; avec
		/// ResumePoint, un transfert interrompu reprend à la taille déjà reçue.
		/// </summary>
		public void Download(ProgressTraitment Traitment, string Remote, string LocalFile)
		{
			CheckLogged();
			string Path = RemotePath(Remote);
			long Size = -1;
			try
			{
				// A refused SIZE leaves Size at -1, which turns off the completeness check below
				// and shows 0 percent progress.
				using (FtpWebResponse S = Execute(CreateRequest(Path, WebRequestMethods.Ftp.GetFileSize))) Size = S.ContentLength;
			}
			catch (WebException) { } // Certains serveurs refusent SIZE
			GetTmpFileEventArgs TmpArgs = new GetTmpFileEventArgs();
			if (GetTmpFileEvent != null) GetTmpFileEvent(this, TmpArgs);
			// A handler may choose the temporary file; otherwise it is LocalFile plus ".part", the
			// same place an earlier interrupted attempt left its bytes.
			string Tmp = TmpArgs.TmpFilename != "" ? TmpArgs.TmpFilename : LocalFile + ".part";
			long Offset = 0;
			if (ResumePoint != null && File.Exists(Tmp))
				Offset = Math.Min(ResumePoint.GetResumePoint(Path), new FileInfo(Tmp).Length);
			FtpWebRequest R = CreateRequest(Path, WebRequestMethods.Ftp.DownloadFile);
			R.ContentOffset = Offset;
			long Received = Offset;
			using (FtpWebResponse Resp = Execute(R))
			using (Stream In = Resp.GetResponseStream())
			using (FileStream Out = new FileStream(Tmp, FileMode.OpenOrCreate, FileAccess.Write))
			{
				// Truncating to Offset drops any bytes beyond the resume point; with Offset 0 it
				// empties a leftover temporary file.
				Out.SetLength(Offset);
				Out.Position = Offset;
				byte[] Buffer = new byte[BufferSize];
				int N;
				while ((N = In.Read(Buffer, 0, Buffer.Length)) > 0)
				{
					Out.Write(Buffer, 0, N);
					Received += N;
					// The resume point advances after each buffer is written, so a later call can
					// continue from here if the transfer breaks.
					if (ResumePoint != null) ResumePoint.SetResumePoint(Path, Received);
					if (DownloadProgress != null) DownloadProgress(this, new DownloadProgressEventArgs(Path, Received, Size));
					if (Traitment != null) Traitment.CancelCheck();
				}
			}
			// On a short transfer the temporary file and the resume point are kept for a later
			// attempt; LocalFile is replaced only once the size matches.
			if (Size >= 0 && Received != Size)
				throw new IOException(LoadPack.StringFormat("Téléchargement incomplet de «{0}» : {1} octets sur {2}", Path, Received, Size));
			if (File.Exists(LocalFile)) File.Delete(LocalFile);
			// File.Move does not overwrite an existing file, hence the delete just before it.
			File.Move(Tmp, LocalFile);
			if (ResumePoint != null) ResumePoint.Clear(Path);
		}

		/// <summary>
		/// Envoie un fichier local dans le dossier URL.Path (ou au chemin donné)
		/// </summary>
		public void Upload(ProgressTraitment Traitment, string LocalFile, string Remote)
		{
			CheckLogged();
			FtpWebRequest R = CreateRequest(RemotePath(Remote), WebRequestMethods.Ftp.UploadFile);
			using (FileStream In = File.OpenRead(LocalFile))
			using (Stream Out = R.GetRequestStream())
			{
				byte[] Buffer = new byte[BufferSize];
				int N;
				while ((N = In.Read(Buffer, 0, Buffer.Length)) > 0)
				{
					Out.Write(Buffer, 0, N);
					if (Traitment != null) Traitment.CancelCheck();
				}
			}
			// The server's final reply to the upload is read only after the data stream has been
			// closed; Execute maps its errors as for the other commands.
			using (Execute(R)) { }
		}

		public void DeleteRemoteFile(ProgressTraitment Traitment, string Remote)
		{
			CheckLogged();
			if (Traitment != null) Traitment.CancelCheck();
			using (Execute(CreateRequest(RemotePath(Remote), WebRequestMethods.Ftp.DeleteFile))) { }
		}

		/// <summary>
		/// Ferme les connexions ouvertes par ce client
		/// </summary>
		public void Close()
		{
			_Logged = false;
			try
			{
				// Closing the connection group on the service point of this host and port ends
				// this client's kept-alive connections; any failure here is ignored.
				if (!string.IsNullOrEmpty(URL.Host))
					ServicePointManager.FindServicePoint(new Uri("ftp://" + URL.Host + ":" + (URL.Port > 0 ? URL.Port : 21))).CloseConnectionGroup(_ConnectionGroup);
			}
			catch (Exception) { }
		}
	}
}

using System;
using System.IO;
using LoadResources;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using NetworkLayer.Comm.Streams;
using logger;
using IOLicence;
using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// Gestion des échanges de fichiers avec le Réplicateur de la franchise, dans la direction du Réplicateur.
	/// ATTENTION : Cette classe n'est pas forcement thread safe.
	/// </summary>
	public class RepFileExchange
	{
		public static string HttpFileProtocol = "http://me/";
		public static string FileProtocol = "file://";
		public static string ProxyProtocol = "proxy://";

		public static string ProxyURL = "replication-proxy.example";
		public static int ProxyTTL = 24;

		/// <summary>
		/// Resume state handed to every FtpClient this instance creates, so every FTP or proxy
		/// transfer shares the same object.
		/// </summary>
		public ResumeTransfertCapability ResumePoint = null;

		public int BufferSize = 16384;

		public readonly RepStream Replicateur;

		public VNWURL WebProxyURL = null;

		public object Tag = null;

		public delegate void EventProgressChangeHandler(RepFileExchange Source, EventProgressChangeEventArgs Args);

		public bool UseZipping = false;

		public event FtpClient.GetTmpFileEventHandler GetTmpFileEvent;
		public event EventProgressChangeHandler Progress;

		/// <summary>
		/// Exceptions
		/// </summary>
		public class ServiceFullException : Exception
		{
			public ServiceFullException() : base(LoadPack.Translate("Les espaces transferts de données sont actuellement tous occupés. Réessayez plus tard !")) { }
		}
		public class BaseInPreparation : Exception
		{
			public BaseInPreparation() : base(LoadPack.Translate("La base de données est en préparation sur le poste superviseur. Réessayez plus tard !")) { }
		}
		/// <summary>
		/// Informations pour la progression
		/// </summary>
		public class ExchangeFileName
		{
			public ExchangeFileName(string Filename) : this(Filename,Filename) {}

			public readonly string LocalFilename="";
			public string RemoteFilename="";
			public ExchangeFileName(string Local, string Remote)
				{
				LocalFilename=Local;
				RemoteFilename=Remote;
				}
		}
		/// <summary>
		/// Evenement en cours de synchronisation
		/// </summary>
		public class EventProgressChangeEventArgs
		{
			public readonly ProgressTraitment Traitment;
			public readonly ExchangeFileName CurrentFile;
			public readonly float CurrentFileProgress;
			public readonly float GeneralProgress;

			internal EventProgressChangeEventArgs(ProgressTraitment Traitment, ExchangeFileName CurrentFile, float CurrentFileProgress, float GeneralProgress)
			{
				this.Traitment=Traitment;
				this.CurrentFile = CurrentFile;
				this.CurrentFileProgress = CurrentFileProgress;
				this.GeneralProgress = GeneralProgress;
			}
		}
		/// <summary>
		/// Construction
		/// </summary>
		public RepFileExchange(RepStream replicateur, VNWURL WebProxyURL)
		{
			// Every download path reads the RepStream, so a null one is rejected here with
			// ArgumentException rather than failing later.
			if(replicateur==null) throw new ArgumentException();
			this.Replicateur = replicateur;
			this.WebProxyURL = WebProxyURL;
		}
		/// <summary>
		/// A handler on GetTmpFileEvent may choose the name; otherwise Path.GetTempFileName creates
		/// a new empty temporary file and its path is returned.
		/// </summary>
		private string CreateTmpFile()
		{
			string TmpFile="";
			if(GetTmpFileEvent!=null)
			{
				FtpClient.GetTmpFileEventArgs Args= new FtpClient.GetTmpFileEventArgs();
				GetTmpFileEvent(this, Args);
				TmpFile=Args.TmpFilename;
			}
			if(TmpFile=="")
			{
				TmpFile=Path.GetTempFileName();
			}
			return TmpFile;
		}
		/// <summary>
		/// Construit l'URL du proxy de la franchise pour la licence donnée
		/// </summary>
		public static VNWURL GetProxyURL(IOLicence.IOLicence Licence)
		{
			// The account name is "proxy" followed by the licence ID, so licence ID 12 gives user
			// proxy12, and the password comes from the licence's password option.
			VNWURL WebProxyURL=new VNWURL();
			WebProxyURL.Host=ProxyURL;
			WebProxyURL.Protocol="pftps";
			WebProxyURL.User="proxy"+Licence.LicenceID;
			WebProxyURL.Password=Licence.GetOption(IOLicenceOptions.Password);

			// Les anciennes polaires ne savent pas uiliser SSL correctement !
			try
			{
				// The presence of this marker file switches the protocol to plain pftp; any error
				// while checking is swallowed, which leaves pftps in place.
				if(System.IO.File.Exists("/etc/Polaris/proxy-ssl-disabled")) WebProxyURL.Protocol="pftp";

			}
			catch
			{
			}

			return WebProxyURL;
		}
		/// <summary>
		/// Télécharge les fichiers uniquement
		/// </summary>
		public void Download(ProgressTraitment Traitment, String RemoteName, String LocalName, bool CreateAlternateTmpFile)
		{
			// Wraps the pair as a one-element batch; note that the ExchangeFileName constructor
			// takes the local name first.
			Download(Traitment, new ExchangeFileName[] {  new ExchangeFileName(LocalName, RemoteName) }, CreateAlternateTmpFile);
		}

		/// <summary>
		/// Telecharge les fichiers, uniquement
		/// </summary>
		public void Download(ProgressTraitment Traitment, ExchangeFileName[] Filenames, bool CreateAlternateTmpFile)
		{
			// Empècher la recherche d'un poste inactif
			RepStream r = Replicateur;
			// The counter is raised here and lowered in the finally below, so the increment and
			// decrement stay paired even when a download throws.
			lock(r.ShouldSuspendIdleCheckMutex)
			{
				r.ShouldSuspendIdleCheckCounter++;
			}

			try
			{
				int NbFiles=Filenames.Length;
				for(int i=0; i<NbFiles; i++)
				{
					// Cancellation is checked once before each file starts.
					if(Traitment!=null) Traitment.CancelCheck();
					// Overall progress at the start of file i is i*100/NbFiles, so index 2 of 4
					// files reports 50.
					if(Progress!=null) Progress(this, new EventProgressChangeEventArgs(Traitment, Filenames[i], 0, i*100f/NbFiles));
					string RF=Filenames[i].RemoteFilename;
					if(RF.StartsWith(FileProtocol))
					{
						RF=HttpFileProtocol+RF.Substring(FileProtocol.Length);
					}
					if(RF.StartsWith(HttpFileProtocol))
					{
						Replicateur.DownloadFile(Traitment, RF, Filenames[i].LocalFilename, true, 10);
						continue;
					}
					if(RF.StartsWith(ProxyProtocol))
					{
						RF=RF.Substring(ProxyProtocol.Length);
						FtpClient Client=new FtpClient(WebProxyURL);
						// Temporary files for this client come from CreateTmpFile, so
						// GetTmpFileEvent handlers on this object also apply to FTP transfers.
						Client.GetTmpFileEvent += delegate(Object Source, FtpClient.GetTmpFileEventArgs Args)
						{
							Args.TmpFilename=CreateTmpFile();
						};
						Client.URL=GetProxyURL(Replicateur.CurrentLicence);
						Client.ResumePoint = ResumePoint;
						try
						{
							Client.Login(Traitment);
							if (Progress != null) Client.DownloadProgress += ( (FtpClient Client2, FtpClient.DownloadProgressEventArgs Args) =>
							{
								// Overall progress blends finished files with the current one:
								// with 4 files, index 1 at 50 percent gives (100+50)*100/400,
								// about 37.5.
								Progress(this, new EventProgressChangeEventArgs(Traitment, Filenames[i], Args.PercentProgress, (i*100+Args.PercentProgress)*100/(100*NbFiles)));
							});
							Client.Download(Traitment, RF, Filenames[i].LocalFilename);
						}
						catch(FtpClient.ServiceFullException)
						{
							// FtpClient's full-service error is rethrown as this class's
							// ServiceFullException, so callers catch one type; the client is
							// closed in the finally either way.
							throw new ServiceFullException();
						}
						finally
						{
							Client.Close();
						}
						continue;

					}
					// An ftp, pftp, ftps or pftps name is parsed whole as the server URL, and only
					// its path part is passed to Download.
					if(RF.StartsWith("ftp://") || RF.StartsWith("pftp://") || RF.StartsWith("ftps://") || RF.StartsWith("pftps://"))
					{
						FtpClient Client=new FtpClient(WebProxyURL);
						Client.GetTmpFileEvent += delegate(Object Source, FtpClient.GetTmpFileEventArgs Args)
						{
							Args.TmpFilename=CreateTmpFile();
						};
						Client.URL = VNWURL.FromString(RF);
						Client.ResumePoint = ResumePoint;
						try
						{
							RF=Client.URL.Path;
							Client.Login(Traitment);
							if (Progress != null) Client.DownloadProgress += ( (FtpClient Client2, FtpClient.DownloadProgressEventArgs Args) =>
							{
									Progress(this, new EventProgressChangeEventArgs(Traitment, Filenames[i], Args.PercentProgress, (i*100+Args.PercentProgress)*100/(100*NbFiles)));
							});
							Client.Download(Traitment, RF, Filenames[i].LocalFilename);
							
						}
						catch(FtpClient.ServiceFullException)
						{
							throw new ServiceFullException();
						}
						finally
						{
							Client.Close();
						}
						continue;
					}
				}
				// A final event with no current file and both percentages at 100 marks the end of
				// the batch; it is not raised when an exception leaves the loop.
				if(Progress!=null) Progress(this, new EventProgressChangeEventArgs(Traitment, null, 100, 100));
			}
			finally
			{
				lock(r.ShouldSuspendIdleCheckMutex)
				{
					r.ShouldSuspendIdleCheckCounter--;
				}
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

using RepClient.RepMessaging;
using TemplateObjet;

namespace NetworkLayer.Comm
{
	/// <summary>
	/// Une connexion acceptée par un service VNW
	/// </summary>
	public class VNWSession : VNWClient
	{
		public readonly VNWDaemon Daemon;
		public readonly DateTime ConnectionDate = DateTime.Now;
		/// <summary>Données du service attachées à la connexion</summary>
		public object Tag = null;

		internal VNWSession(VNWDaemon Daemon)
		{
			this.Daemon = Daemon;
		}

		protected override void OnPacketReceived(VNWPacket Pkt)
		{
			if (Pkt.Type != VNWTypePacket.Query)
				return; // Un client n'envoie que des requêtes
			Daemon.Dispatch(this, Pkt);
		}

		public void SendNotice(string Head, string Msg)
		{
			SendMsg(VNWPacket.BuildNotice(Head, Msg));
		}
	}

	/// <summary>
	/// Base d'un service VNW : écoute, accepte les connexions, lit les requêtes, les passe aux
	/// gestionnaires (surchargeables) et renvoie leurs réponses.
	/// </summary>
	public class VNWDaemon
	{
		public IPAddress ListenAddress = IPAddress.Any;
		public int ListenPort = 3000;
		/// <summary>Certificat (avec clef privée) du service : échange de clef et défi d'identité</summary>
		public X509Certificate2 Certificate = null;
		public string TmpPath = Path.GetTempPath();
		public Exception LastStartError = null;

		private TcpListener _Listener = null;
		private Thread _AcceptThread = null;
		private readonly List<VNWSession> _Sessions = new List<VNWSession>();
		private readonly ManualResetEvent _Stopped = new ManualResetEvent(true);
		private Timer _CloseTimer = null;

		public VNWSession[] Sessions
		{
			get { lock (_Sessions) return _Sessions.ToArray(); }
		}

		public bool IsRunning
		{
			get { return !_Stopped.WaitOne(0); }
		}

		/// <summary>
		/// Le port réellement écouté (utile avec ListenPort à 0)
		/// </summary>
		public int LocalPort
		{
			get { TcpListener L = _Listener; return L == null ? 0 : ((IPEndPoint)L.LocalEndpoint).Port; }
		}

		#region Démarrage / arrêt
		public virtual bool Start()
		{
			try
			{
				_Listener = new TcpListener(ListenAddress, ListenPort);
				_Listener.Start();
			}
			catch (Exception Except)
			{
				LastStartError = Except;
				_Listener = null;
				return false;
			}
			_Stopped.Reset();
			_AcceptThread = new Thread(AcceptLoop);
			_AcceptThread.IsBackground = true;
			_AcceptThread.Name = "VNWDaemon " + ListenPort;
			_AcceptThread.Start();
			return true;
		}

		private void AcceptLoop()
		{
			TcpListener L = _Listener;
			while (L != null)
			{
				TcpClient Tcp;
				try
				{
					Tcp = L.AcceptTcpClient();
				}
				catch (Exception)
				{
					break; // Ecoute arrêtée
				}
				Tcp.NoDelay = true;
				if (AcceptOther(Tcp)) continue; // Connexion prise par un autre protocole du port
				VNWSession Session = new VNWSession(this);
				Session.Closed += Session_Closed;
				lock (_Sessions) _Sessions.Add(Session);
				try
				{
					Session.Attach(Tcp, Tcp.GetStream());
					OnConnect(Session);
				}
				catch (Exception)
				{
					Session.Close();
				}
			}
		}

		private void Session_Closed(object sender, EventArgs e)
		{
			VNWSession Session = (VNWSession)sender;
			lock (_Sessions) _Sessions.Remove(Session);
			try { OnDisconnect(Session); } catch { }
		}

		/// <summary>
		/// Arrête l'écoute et ferme toutes les connexions
		/// </summary>
		public virtual void Stop()
		{
			TcpListener L = _Listener;
			_Listener = null;
			if (L != null)
			{
				try { L.Stop(); } catch { }
			}
			foreach (VNWSession S in Sessions) S.Close();
			Timer T = _CloseTimer;
			_CloseTimer = null;
			if (T != null) T.Dispose();
			_Stopped.Set();
		}

		/// <summary>
		/// Prévient les clients puis arrête le service dans Seconds secondes
		/// </summary>
		public virtual void PlanifyClose(ProgressTraitment Traitment, int Seconds)
		{
			if (Seconds < 0) Seconds = 0;
			if (Traitment != null) Traitment.Logs.Info("Arrêt du service planifié dans {0} seconde(s)", Seconds);
			Broadcast("PLANIFIED_CLOSE", Seconds.ToString());
			Timer Old = _CloseTimer;
			_CloseTimer = new Timer(delegate (object State) { Stop(); }, null, Seconds * 1000, Timeout.Infinite);
			if (Old != null) Old.Dispose();
		}

		/// <summary>
		/// Attend l'arrêt du service ; renvoie true s'il est arrêté
		/// </summary>
		public bool WaitForStop(int TimeOut)
		{
			return _Stopped.WaitOne(TimeOut);
		}

		public string GetNewTmpFilename()
		{
			return Path.Combine(TmpPath, Guid.NewGuid().ToString("N") + ".tmp");
		}
		#endregion

		#region Notifications
		public void Broadcast(string Head, string Msg)
		{
			foreach (VNWSession S in Sessions)
			{
				try { S.SendNotice(Head, Msg); } catch { }
			}
		}
		#endregion

		#region Traitement des requêtes
		internal void Dispatch(VNWSession Session, VNWPacket Query)
		{
			VNWPacket[] Answers;
			try
			{
				Answers = OnQuery(Session, Query);
			}
			catch (Exception Except)
			{
				Answers = new VNWPacket[] { VNWPacket.BuildAnswer((int)RepProtocol.InternalError, Except.Message) };
			}
			if (Answers == null || Answers.Length == 0)
				return;
			try
			{
				for (int i = 0; i < Answers.Length; i++)
				{
					// Les paquets de données précèdent le code de réponse final
					if (i < Answers.Length - 1 && Answers[i].iResponse == 0) Answers[i].iResponse = (int)RepProtocol.AnswerData;
					Session.SendMsg(Answers[i]);
				}
			}
			catch (IOException) { }
			if (Query.Query.ToLower() == "bye") Session.Close();
		}

		/// <summary>
		/// Traite une requête et renvoie les paquets de réponse (le dernier porte le code).
		/// La base traite « bye » et « deskey » ; toute autre commande est inconnue.
		/// </summary>
		protected virtual VNWPacket[] OnQuery(VNWSession Session, VNWPacket Query)
		{
			switch (Query.Query.ToLower())
			{
				case "bye":
					return new VNWPacket[] { VNWPacket.BuildAnswer((int)RepProtocol.OK, "Bye") };
				case "deskey":
					return new VNWPacket[] { ExchangeKey(Session, Query.Data) };
				default:
					return new VNWPacket[] { VNWPacket.BuildAnswer((int)RepProtocol.UnknownCommand, "Commande inconnue : " + Query.Query) };
			}
		}

		/// <summary>
		/// « #(Méthode) clef-chiffrée-RSA-en-base64 » : pose la clef de session du lien
		/// </summary>
		protected VNWPacket ExchangeKey(VNWSession Session, string Data)
		{
			Match M = Regex.Match(Data ?? "", @"^#\((?<m>\w+)\)\s+(?<k>\S+)$");
			if (!M.Success)
				return VNWPacket.BuildAnswer((int)RepProtocol.SyntaxError, "Syntaxe : #(Méthode) clef");
			VNWCryptingMethod Method;
			if (!Enum.TryParse(M.Groups["m"].Value, out Method) || Method == VNWCryptingMethod.NoCrypt)
				return VNWPacket.BuildAnswer((int)RepProtocol.SyntaxError, "Méthode de chiffrement inconnue");
			if (Certificate == null || !Certificate.HasPrivateKey)
				return VNWPacket.BuildAnswer((int)RepProtocol.AccessDenied, "Aucune clef privée sur ce service");
			byte[] Key;
			try
			{
				Key = Certificate.GetRSAPrivateKey().Decrypt(Convert.FromBase64String(M.Groups["k"].Value), RSAEncryptionPadding.Pkcs1);
				Session.EndPointCaps.SetKey(Method, Key);
			}
			catch (Exception Except)
			{
				return VNWPacket.BuildAnswer((int)RepProtocol.AccessDenied, Except.Message);
			}
			return VNWPacket.BuildAnswer((int)RepProtocol.OK, "");
		}

		/// <summary>
		/// Une connexion vient d'être acceptée, avant qu'elle ne devienne une session : vrai si le service la
		/// prend en charge autrement (un autre protocole sur le même port)
		/// </summary>
		protected virtual bool AcceptOther(TcpClient Tcp) { return false; }

		/// <summary>
		/// Une connexion vient d'être acceptée
		/// </summary>
		protected virtual void OnConnect(VNWSession Session) { }

		/// <summary>
		/// Une connexion vient de se fermer
		/// </summary>
		protected virtual void OnDisconnect(VNWSession Session) { }
		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using NetworkLayer.Stats;
using NetworkLayer.Utilitaires;

namespace NetworkLayer.Comm
{
	/// <summary>
	/// Callback d'une notification reçue sur un lien. Renvoie true pour laisser la notification
	/// continuer vers les callbacks suivants et l'évènement de diffusion, false pour l'arrêter.
	/// </summary>
	public delegate bool NetworkNoticeHandler(VNWClient Source, string Notice, string NoticeMsg);

	/// <summary>
	/// Client TCP/IP du protocole VNW : envoie des paquets, reçoit les réponses dans une file et
	/// distribue les notifications depuis son thread d'écoute.
	/// </summary>
	public class VNWClient
	{
		public static int ConnectTimeOut = 10000;

		private TcpClient _Tcp = null;
		private Stream _Stream = null;
		private Thread _ListenThread = null;
		private readonly Queue<VNWPacket> _Received = new Queue<VNWPacket>();
		private readonly object _ReceiveMutex = new object();
		private readonly object _SendMutex = new object();
		private readonly object _NoticeMutex = new object();
		private readonly Dictionary<string, List<NetworkNoticeHandler>> _Notices = new Dictionary<string, List<NetworkNoticeHandler>>(StringComparer.OrdinalIgnoreCase);
		private volatile bool _Connected = false;
		private DateTime _LastReceive = DateTime.Now;
		private DateTime _LastSend = DateTime.MinValue;
		private IPEndPoint _RemoteEndPoint = null;

		public VNWCapabilities EndPointCaps = new VNWCapabilities();
		public VNWLinkDuplexStats Stats = new VNWLinkDuplexStats();

		public event EventHandler Closed;
		public event NetworkNoticeHandler BroadCastNoticeReceived;

		public bool IsConnected { get { return _Connected; } }
		public Thread ListenThread { get { return _ListenThread; } }
		public IPEndPoint RemoteEndPoint { get { return _RemoteEndPoint; } }

		/// <summary>
		/// Temps écoulé sans rien recevoir depuis l'envoi d'une requête encore sans réponse
		/// </summary>
		public TimeSpan StalledTime
		{
			get
			{
				if (!_Connected || _LastSend <= _LastReceive) return new TimeSpan(0);
				return DateTime.Now - _LastReceive;
			}
		}

		#region Connexion
		public void Open(string Host, int Port)
		{
			Close();
			TcpClient Tcp = new TcpClient(Host.Contains(":") ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
			IAsyncResult AR = Tcp.BeginConnect(Host, Port, null, null);
			if (!AR.AsyncWaitHandle.WaitOne(ConnectTimeOut))
			{
				Tcp.Close();
				throw new TimeoutException("Connexion à " + Host + ":" + Port + " impossible dans le délai imparti");
			}
			Tcp.EndConnect(AR);
			Tcp.NoDelay = true;
			Attach(Tcp, Tcp.GetStream());
		}

		/// <summary>
		/// Essaie les hôtes « hôte[:port] » séparés par ';', ',' ou des espaces, dans l'ordre, et
		/// renvoie l'adresse du premier qui accepte la connexion.
		/// </summary>
		public VNWURL OpenMultiHosts(string Hosts)
		{
			Exception Last = null;
			foreach (string H in Hosts.Split(new char[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				VNWURL U = VNWURL.FromString(H.Contains("://") ? H : "vnw://" + H);
				int Port = U.Port > 0 ? U.Port : 3000;
				try
				{
					Open(U.Host, Port);
					U.Port = (ushort)Port;
					return U;
				}
				catch (Exception Except)
				{
					Last = Except;
				}
			}
			throw new IOException("Aucun des hôtes n'a répondu : " + Hosts, Last);
		}

		/// <summary>
		/// Prend en charge une connexion déjà établie (côté service)
		/// </summary>
		internal void Attach(TcpClient Tcp, Stream S)
		{
			_Tcp = Tcp;
			_Stream = S;
			_RemoteEndPoint = Tcp.Client.RemoteEndPoint as IPEndPoint;
			EndPointCaps = new VNWCapabilities();
			lock (_ReceiveMutex) _Received.Clear();
			_LastReceive = DateTime.Now;
			_LastSend = DateTime.MinValue;
			_Connected = true;
			_ListenThread = new Thread(Listen);
			_ListenThread.IsBackground = true;
			_ListenThread.Name = "VNW " + _RemoteEndPoint;
			_ListenThread.Start();
		}

		public void Close()
		{
			TcpClient Tcp = _Tcp;
			bool WasConnected = _Connected;
			_Connected = false;
			_Tcp = null;
			if (Tcp != null)
			{
				try { Tcp.Close(); } catch { }
			}
			lock (_ReceiveMutex) Monitor.PulseAll(_ReceiveMutex);
			if (WasConnected && Closed != null) Closed(this, EventArgs.Empty);
		}
		#endregion

		#region Envoi / réception
		public void SendMsg(VNWPacket Pkt)
		{
			Stream S = _Stream;
			if (!_Connected || S == null)
				throw new IOException("Le lien n'est pas connecté");
			try
			{
				lock (_SendMutex)
				{
					if (Pkt.Type == VNWTypePacket.Query) _LastSend = DateTime.Now;
					int Size = Pkt.WriteTo(S, EndPointCaps);
					Stats.AddSent(Size);
				}
			}
			catch (Exception Except)
			{
				Close();
				if (Except is IOException) throw;
				throw new IOException(Except.Message, Except);
			}
		}

		/// <summary>
		/// Attend le prochain paquet de réponse. TimeoutException si rien n'arrive dans le délai
		/// (en ms, -1 pour toujours), IOException si le lien est fermé.
		/// </summary>
		public VNWPacket WaitNewMsg(int TimeOut)
		{
			DateTime Limit = TimeOut < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(TimeOut);
			lock (_ReceiveMutex)
			{
				while (_Received.Count == 0)
				{
					if (!_Connected)
						throw new IOException("Le lien a été fermé");
					TimeSpan Left = Limit == DateTime.MaxValue ? TimeSpan.FromSeconds(1) : Limit - DateTime.Now;
					if (Left <= TimeSpan.Zero)
						throw new TimeoutException();
					Monitor.Wait(_ReceiveMutex, Left > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : Left);
				}
				return _Received.Dequeue();
			}
		}

		private void Listen()
		{
			Stream S = _Stream;
			try
			{
				while (_Connected)
				{
					int Size;
					VNWPacket Pkt = VNWPacket.ReadFrom(S, EndPointCaps, out Size);
					if (Pkt == null) break;
					_LastReceive = DateTime.Now;
					Stats.AddReceived(Size);
					if (Pkt.Type == VNWTypePacket.Notice)
					{
						try { DispatchNotice(Pkt.NoticeHead, Pkt.Data); }
						catch (Exception) { } // Une erreur d'un callback ne rompt pas le lien
						continue;
					}
					OnPacketReceived(Pkt);
				}
			}
			catch (Exception)
			{ // Lien rompu ou trame invalide : fin du lien
			}
			Close();
		}

		/// <summary>
		/// Un paquet de requête ou de réponse est arrivé : mis dans la file de réception
		/// </summary>
		protected virtual void OnPacketReceived(VNWPacket Pkt)
		{
			lock (_ReceiveMutex)
			{
				_Received.Enqueue(Pkt);
				Monitor.PulseAll(_ReceiveMutex);
			}
		}
		#endregion

		#region Notifications
		public void InterceptNotice(string NoticeHead, NetworkNoticeHandler Callback)
		{
			lock (_NoticeMutex)
			{
				List<NetworkNoticeHandler> L;
				if (!_Notices.TryGetValue(NoticeHead, out L))
					_Notices[NoticeHead] = L = new List<NetworkNoticeHandler>();
				L.Add(Callback);
			}
		}

		public void StopInterceptNotice(string NoticeHead, NetworkNoticeHandler Callback)
		{
			lock (_NoticeMutex)
			{
				List<NetworkNoticeHandler> L;
				if (_Notices.TryGetValue(NoticeHead, out L))
				{
					L.Remove(Callback);
					if (L.Count == 0) _Notices.Remove(NoticeHead);
				}
			}
		}

		/// <summary>
		/// Passe la notification aux callbacks de son nom, puis à l'évènement de diffusion tant
		/// qu'aucun callback ne l'arrête.
		/// </summary>
		protected void DispatchNotice(string Head, string Msg)
		{
			NetworkNoticeHandler[] Handlers = null;
			lock (_NoticeMutex)
			{
				List<NetworkNoticeHandler> L;
				if (_Notices.TryGetValue(Head, out L)) Handlers = L.ToArray();
			}
			if (Handlers != null)
			{
				foreach (NetworkNoticeHandler H in Handlers)
				{
					if (!H(this, Head, Msg)) return;
				}
			}
			NetworkNoticeHandler B = BroadCastNoticeReceived;
			if (B != null) B(this, Head, Msg);
		}
		#endregion
	}
}

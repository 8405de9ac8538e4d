using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using logger;
using NetworkLayer.Comm;
using TemplateObjet;

namespace RepClient
{
	/// <summary>
	/// File d'envoi des journaux vers le service de réplication : les lignes sont envoyées par
	/// lots (requête « logs ») toutes les FlushDelay millisecondes et à la fermeture.
	/// </summary>
	public class LogsPipeline : IDisposable
	{
		public static int FlushDelay = 10000;
		/// <summary>Nombre de lignes au-delà duquel les plus anciennes sont abandonnées</summary>
		public static int MaxQueued = 10000;

		private readonly RepStream _Replicateur;
		private readonly Queue<string> _Queue = new Queue<string>();
		private readonly object _FlushMutex = new object();
		private Timer _Timer;

		public LogsPipeline(RepStream Replicateur)
		{
			_Replicateur = Replicateur;
			_Timer = new Timer(delegate (object State) { FlushQueue(); }, null, FlushDelay, FlushDelay);
		}

		public int Count
		{
			get { lock (_Queue) return _Queue.Count; }
		}

		public void QueueLog(string Log)
		{
			lock (_Queue)
			{
				_Queue.Enqueue(Log);
				while (_Queue.Count > MaxQueued) _Queue.Dequeue();
			}
		}

		/// <summary>
		/// Envoie tout de suite les lignes en attente
		/// </summary>
		public void FlushQueueNow()
		{
			FlushQueue();
		}

		private void FlushQueue()
		{
			lock (_FlushMutex)
			{
				string[] Lines;
				lock (_Queue)
				{
					if (_Queue.Count == 0) return;
					Lines = _Queue.ToArray();
				}
				if ((_Replicateur.LinkState & Constantes.RepLinkStatus.Connected) == 0)
					return; // Gardées pour la prochaine connexion
				try
				{
					RepMessage Answer = _Replicateur.Send(new ProgressTraitment(null, "Envoi des journaux"), VNWPacket.BuildQuery("logs", string.Join("\n", Lines)));
					if (Answer.AnswerCode != RepMessaging.RepProtocol.OK)
						return;
					lock (_Queue)
					{
						for (int i = 0; i < Lines.Length && _Queue.Count > 0; i++) _Queue.Dequeue();
					}
				}
				catch (Exception Except)
				{
					ULog.ThreadLog.Warning(Except, "Envoi des journaux au service de réplication");
				}
			}
		}

		public void Dispose()
		{
			Timer T = _Timer;
			_Timer = null;
			if (T != null) T.Dispose();
			FlushQueue();
		}
	}
}

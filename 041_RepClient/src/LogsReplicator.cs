using System;
using System.Threading;
using logger;

namespace RepClient
{
	/// <summary>
	/// Recopie les lignes d'un journal vers le service de réplication
	/// </summary>
	public class LogsReplicator : IDisposable
	{
		public static int PollDelay = 5000;

		private readonly ULog _Log;
		private readonly LogsPipeline _Pipeline;
		private int _Sent;
		private Timer _Timer;

		public LogsReplicator(ULog Log, RepStream Replicateur)
		{
			_Log = Log;
			_Sent = Log.Entries.Length; // Seules les nouvelles lignes partent
			_Pipeline = new LogsPipeline(Replicateur);
			_Timer = new Timer(delegate (object State) { Collect(); }, null, PollDelay, PollDelay);
		}

		private void Collect()
		{
			lock (_Pipeline)
			{
				ULog.Entry[] Entries = _Log.Entries;
				for (; _Sent < Entries.Length; _Sent++) _Pipeline.QueueLog(Entries[_Sent].ToString());
			}
		}

		public void Dispose()
		{
			Timer T = _Timer;
			_Timer = null;
			if (T == null) return; // Déjà libéré
			T.Dispose();
			Collect();
			_Pipeline.Dispose();
		}
	}
}

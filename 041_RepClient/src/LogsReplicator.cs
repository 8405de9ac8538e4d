using System;
using logger;

namespace RepClient
{
	/// <summary>
	/// Recopie vers le service de réplication les lignes des journaux du processus du journal donné (toutes ses
	/// opérations : les traitements du poste), à mesure qu'elles sont écrites ; elles y gardent leur journal et leur processus
	/// </summary>
	public class LogsReplicator : IDisposable
	{
		private readonly ULog _Log;
		private readonly LogsPipeline _Pipeline;
		private bool _Libere;

		public LogsReplicator(ULog Log, RepStream Replicateur)
		{
			_Log = Log;
			_Pipeline = new LogsPipeline(Replicateur);
			ULog.LigneEcrite += Collect; // Seules les nouvelles lignes partent
		}

		private void Collect(ULog Log, ULog.Entry Ligne)
		{
			if (Log.CtxLogId == _Log.CtxLogId) _Pipeline.QueueLog(Ligne.ToString());
		}

		public void Dispose()
		{
			ULog.LigneEcrite -= Collect;
			lock (_Pipeline)
			{
				if (_Libere) return; // Déjà libéré
				_Libere = true;
			}
			_Pipeline.Dispose();
		}
	}
}

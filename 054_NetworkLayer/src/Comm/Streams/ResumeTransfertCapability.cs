using System;
using System.Collections.Generic;

namespace NetworkLayer.Comm.Streams
{
	/// <summary>
	/// Points de reprise des transferts : la taille déjà transférée par fichier distant, pour
	/// reprendre un transfert interrompu là où il s'est arrêté.
	/// </summary>
	public class ResumeTransfertCapability
	{
		private readonly Dictionary<string, long> _Points = new Dictionary<string, long>();

		/// <summary>La position de reprise du fichier (0 : depuis le début)</summary>
		public long GetResumePoint(string RemoteFile)
		{
			lock (_Points)
			{
				long P;
				return _Points.TryGetValue(RemoteFile, out P) ? P : 0;
			}
		}

		public void SetResumePoint(string RemoteFile, long Position)
		{
			lock (_Points) _Points[RemoteFile] = Position;
		}

		/// <summary>Le transfert est terminé : plus de reprise</summary>
		public void Clear(string RemoteFile)
		{
			lock (_Points) _Points.Remove(RemoteFile);
		}
	}
}

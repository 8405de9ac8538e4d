/*
 * Counts bytes and packets in each direction of one VNW link. Sending threads and the listening
 * thread both update these counters, so every counter is changed with Interlocked operations.
 */
using System;
using System.Threading;

namespace NetworkLayer.Stats
{
	/// <summary>
	/// Statistiques des deux sens d'un lien VNW
	/// </summary>
	public class VNWLinkDuplexStats
	{
		/// <summary>
		/// Read through Interlocked.Read so that the 64-bit values are read whole even on 32-bit
		/// platforms.
		/// </summary>
		private long _BytesSent, _BytesReceived, _PacketsSent, _PacketsReceived;
		public DateTime StartDate = DateTime.Now;

		public long BytesSent { get { return Interlocked.Read(ref _BytesSent); } }
		public long BytesReceived { get { return Interlocked.Read(ref _BytesReceived); } }
		public long PacketsSent { get { return Interlocked.Read(ref _PacketsSent); } }
		public long PacketsReceived { get { return Interlocked.Read(ref _PacketsReceived); } }

		public void AddSent(int Bytes)
		{
			Interlocked.Add(ref _BytesSent, Bytes);
			Interlocked.Increment(ref _PacketsSent);
		}

		public void AddReceived(int Bytes)
		{
			Interlocked.Add(ref _BytesReceived, Bytes);
			Interlocked.Increment(ref _PacketsReceived);
		}
	}
}

/*
 * Holds written data in a MemoryStream until a write would push the position past the limit. It
 * then copies everything into a temporary file opened with DeleteOnClose and carries on there.
 * Every other Stream member forwards to whichever inner stream is current, so callers see one
 * seekable stream throughout.
 */
using System;
using System.IO;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Flux de travail gardé en mémoire jusqu'à une taille donnée, puis dans un fichier temporaire effacé à
	/// la fermeture.
	/// </summary>
	public class TmpStream : Stream
	{
		private Stream _Inner = new MemoryStream();
		private readonly long _MaxMemory;

		public TmpStream(long MaxMemory)
		{
			_MaxMemory = MaxMemory;
		}

		/// <summary>
		/// Flux qui passe dans un fichier au-delà de Mb mégaoctets.
		/// </summary>
		public static TmpStream CreateWithMb(int Mb)
		{
			return new TmpStream(Mb * 1024L * 1024L);
		}

		public bool InFile { get { return _Inner is FileStream; } }

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return _Inner.Length; } }
		public override long Position { get { return _Inner.Position; } set { _Inner.Position = value; } }
		public override void Flush() { _Inner.Flush(); }
		public override int Read(byte[] Buffer, int Offset, int Count) { return _Inner.Read(Buffer, Offset, Count); }
		public override long Seek(long Offset, SeekOrigin Origin) { return _Inner.Seek(Offset, Origin); }
		public override void SetLength(long Value) { _Inner.SetLength(Value); }

		public override void Write(byte[] Buffer, int Offset, int Count)
		{
			// The test uses Position + Count, not Length. For example, CreateWithMb(1) gives
			// 1048576, so a 100-byte write at position 1048500 switches to a file. The switch
			// happens once, since InFile then stays true.
			if (!InFile && _Inner.Position + Count > _MaxMemory)
			{
				FileStream F = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
				// The position is restored on the file so the pending write lands where it would
				// have in memory.
				long Pos = _Inner.Position;
				_Inner.Position = 0;
				_Inner.CopyTo(F);
				F.Position = Pos;
				_Inner.Dispose();
				_Inner = F;
			}
			_Inner.Write(Buffer, Offset, Count);
		}

		protected override void Dispose(bool Disposing)
		{
			if (Disposing) _Inner.Dispose();
			base.Dispose(Disposing);
		}
	}
}

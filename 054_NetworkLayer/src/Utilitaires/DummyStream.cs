using System;
using System.IO;

namespace NetworkLayer.Utilitaires
{
	/// <summary>
	/// Flux d'écriture qui ne garde rien (sortie d'un CryptoStream dont seul le hachage compte) ; il compte
	/// les octets reçus.
	/// </summary>
	public class DummyStream : Stream
	{
		private long _Length;

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return _Length; } }
		public override long Position { get { return _Length; } set { throw new NotSupportedException(); } }
		public override void Flush() { }
		public override int Read(byte[] Buffer, int Offset, int Count) { throw new NotSupportedException(); }
		public override long Seek(long Offset, SeekOrigin Origin) { throw new NotSupportedException(); }
		public override void SetLength(long Value) { throw new NotSupportedException(); }
		public override void Write(byte[] Buffer, int Offset, int Count) { _Length += Count; }
	}
}

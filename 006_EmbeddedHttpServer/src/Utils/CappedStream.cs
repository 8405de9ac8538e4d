using System.IO;

namespace EmbeddedHttpServer.Utils
{
    /// <summary>
    /// Ce stream vous assure, qu'il ne fera jamais plus de X bytes (en col ou en écriture) sur votre flux de sortie, à cause de la Content-Length
    /// </summary>
    /// <remarks>
    /// Ne marche avec un seek avec la position précédente, ce qui permet l'enchainement de deux flux avec quelques effets de bords connues. EX :
    /// var x = CreateAFile();
    /// var cs1 = new CappedStream(x, entireLength);
    /// cs1.Write(....)// écriture du header
    /// cs1.Close()
    /// 
    /// var cs2 = new CappedStream(x, entireLength-x.Position);
    /// cs2.Write(....)// écriture du reste
    /// cs2.Close()
    /// </remarks>
    public class CappedStream : Stream
    {
        /// <summary>
        /// Le flux de base
        /// </summary>
        public readonly Stream BaseStream;
        /// <summary>
        /// La limitation
        /// </summary>
        public readonly long MaxSize;
        /// <summary>
        /// Position checked against MaxSize. It starts at the base stream position when that stream
        /// can seek, otherwise at 0. It advances only through this stream's own reads and writes.
        /// </summary>
        private long _VirtualPosition;

        public override bool CanRead
        {
            get { return BaseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return BaseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return BaseStream.CanWrite; }
        }

        /// <summary>
        /// Vide les tampons vers le flux de base
        /// </summary>
        public override void Flush()
        {
            BaseStream.Flush();
        }

        public override long Length
        {
            get { return BaseStream.Length; }
        }

        public override long Position
        {
            get
            {
                return BaseStream.Position;
            }
            set
            {
                _VirtualPosition = value;
                BaseStream.Position = value;
            }
        }
        /// <summary>
        /// Example: MaxSize 100, position 90, count 20 reads at most 10 bytes. At or past the cap
        /// it returns 0, like end of stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int canRead;
            if ((_VirtualPosition + count) > MaxSize)
            {
                canRead = (int)(MaxSize - _VirtualPosition);
            }
            else
            {
                canRead = count;
            }
            if (canRead <= 0)
            {
                return 0;
            }

            int result = BaseStream.Read(buffer, offset, canRead);
            _VirtualPosition += result;
            return result;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long result = BaseStream.Seek(offset, origin);
            // Resynced so the cap counts from the position reached by the seek.
            _VirtualPosition = this.Position;
            return result;
        }

        /// <summary>
        /// The length is clamped to MaxSize.
        /// </summary>
        public override void SetLength(long value)
        {
            if (value > MaxSize)
            {
                value = MaxSize;
            }
            BaseStream.SetLength(value);
        }

        /// <summary>
        /// Bytes beyond the cap are dropped without an exception, so the caller cannot tell the
        /// write was cut short.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            int canWrite;
            if ((_VirtualPosition + count) > MaxSize)
            {
                canWrite = (int)(MaxSize - _VirtualPosition);
            }
            else
            {
                canWrite = count;
            }
            if (canWrite <= 0)
            {
                return;
            }

            BaseStream.Write(buffer, offset, canWrite);
            _VirtualPosition += canWrite;
        }
        /// <summary>
        /// Construit un nouveau stream
        /// </summary>
        /// <param name="baseStream">Le stream de base</param>
        /// <param name="maxSize">La limitation</param>
        public CappedStream(Stream baseStream, long maxSize)
        {
            MaxSize = maxSize;
            this.BaseStream = baseStream;
            // MaxSize is compared with the absolute base position: starting at position 40 with
            // MaxSize 100 leaves room for 60 bytes.
            if (BaseStream.CanSeek)
            {
                _VirtualPosition = BaseStream.Position;
            }
        }
    }
}

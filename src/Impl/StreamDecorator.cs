/*
 * Forwards every Stream member unchanged to the stream a subclass returns from BaseStream, so a
 * subclass overrides only what it changes. The read streams here override Read to go through their
 * own buffer, while Length, Position, Seek and Write still reach the underlying stream directly.
 */
using System.IO;

namespace TELSALIA.ICAP.Client.Impl {
    /// <summary>
    /// Stream that hands every member on to BaseStream.
    /// </summary>
    internal abstract class StreamDecorator : Stream {
        protected abstract Stream BaseStream { get; }

        public override bool CanRead {
            get { return BaseStream.CanRead; }
        }

        public override bool CanSeek {
            get { return BaseStream.CanSeek; }
        }

        public override bool CanWrite {
            get { return BaseStream.CanWrite; }
        }

        public override long Length {
            get { return BaseStream.Length; }
        }

        public override long Position {
            get { return BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        public override void Flush() {
            BaseStream.Flush();
        }

        /// <summary>
        /// Bypasses any buffering a subclass adds; a subclass that buffers must override this, as
        /// the in-memory test read stream does.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            return BaseStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin) {
            return BaseStream.Seek(offset, origin);
        }

        public override void SetLength(long value) {
            BaseStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count) {
            BaseStream.Write(buffer, offset, count);
        }
    }
}

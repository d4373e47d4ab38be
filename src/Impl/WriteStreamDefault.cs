/*
 * Wraps any Stream as a WriteStream by returning it as BaseStream, with all writing inherited from
 * WriteStream.
 */
using System.IO;

namespace TELSALIA.ICAP.Client.Impl {
    internal class WriteStreamDefault : WriteStream {
        private readonly Stream stream;

        public WriteStreamDefault(Stream stream)
        {
            this.stream = stream;
        }
        protected override Stream BaseStream
        {
            get { return stream; }
        }
    }
}

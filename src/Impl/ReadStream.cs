using System.IO;

namespace TELSALIA.ICAP.Client.Impl {
    /// <summary>
    /// Stream from the ICAP server that reads lines as well as bytes.
    /// </summary>
    internal abstract class ReadStream : StreamDecorator {
        public abstract bool DataAvailable { get; }

        /// <summary>
        /// One line, without its CRLF.
        /// </summary>
        public abstract string ReadLine();

        /// <summary>
        /// Exactly count bytes; throws when the stream ends before.
        /// </summary>
        public byte[] ReadBytes(int count) {
            byte[] bytes = new byte[count];
            int done = 0;
            while (done < count) {
                int read = Read(bytes, done, count - done);
                if (read == 0) {
                    throw new EndOfStreamException("Expected " + count + " bytes, got " + done);
                }
                done += read;
            }
            return bytes;
        }
    }
}

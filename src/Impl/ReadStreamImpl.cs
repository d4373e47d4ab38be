using System;
using System.IO;
using System.Text;

namespace TELSALIA.ICAP.Client.Impl {
    /// <summary>
    /// Buffer behind a ReadStream: a line read may pull in more bytes than the line, and those
    /// come first in the next read.
    /// </summary>
    internal class ReadStreamImpl {
        private readonly byte[] buffer;
        private int position;
        private int length;

        public ReadStreamImpl(int bufferSize) {
            buffer = new byte[bufferSize];
        }

        public bool DataAvailable {
            get { return position < length; }
        }

        /// <summary>
        /// Reads up to the next CRLF, or to the end of the stream, and returns the line without
        /// its CRLF.
        /// </summary>
        public string ReadLine(Stream stream) {
            MemoryStream line = new MemoryStream();
            while (true) {
                if (!DataAvailable) {
                    position = 0;
                    length = stream.Read(buffer, 0, buffer.Length);
                    if (length == 0) {
                        break;
                    }
                }
                byte b = buffer[position++];
                if (b == '\n' && line.Length > 0 && line.GetBuffer()[line.Length - 1] == '\r') {
                    line.SetLength(line.Length - 1);
                    break;
                }
                line.WriteByte(b);
            }
            return Encoding.ASCII.GetString(line.GetBuffer(), 0, (int) line.Length);
        }

        public int Read(Stream stream, byte[] destination, int offset, int count) {
            if (!DataAvailable) {
                return stream.Read(destination, offset, count);
            }
            int read = Math.Min(count, length - position);
            Array.Copy(buffer, position, destination, offset, read);
            position += read;
            return read;
        }
    }
}

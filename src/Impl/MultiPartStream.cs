/*
 * Builds a forward-only request body from three streams read one after another: a generated part
 * header, the caller's file stream, and the closing boundary. Read drains the current part and
 * moves to the next only when that part returns zero bytes, so the file is never copied. Length
 * adds the three lengths, so the file stream must report its Length. The head is measured in UTF-8
 * bytes, so a non-ASCII file name counts for more than its characters.
 */
using System;
using System.IO;
using System.Text;

namespace TELSALIA.ICAP.Client.Impl {
    /// <summary>
    /// Read-only multipart/form-data body: one file part named after the file, then the closing
    /// boundary. Length counts the parts around the file as well as the file.
    /// </summary>
    internal class MultiPartStream : Stream {
        private readonly Stream[] parts;
        private int part;
        private long position;

        public MultiPartStream(Stream fileStream, string boundary, string fileName) {
            string head = "--" + boundary + "\r\n" +
                          "Content-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\n" +
                          "Content-Type: " + MimeTypes.GetMimeType(fileName) + "\r\n" +
                          "\r\n";
            // For boundary "b" the tail is \r\n--b--\r\n, 9 bytes; its leading CRLF ends the
            // file's data.
            string tail = "\r\n--" + boundary + "--\r\n";
            parts = new Stream[] {
                new MemoryStream(Encoding.UTF8.GetBytes(head)), fileStream, new MemoryStream(Encoding.UTF8.GetBytes(tail))
            };
        }

        public override bool CanRead {
            get { return true; }
        }

        public override bool CanSeek {
            get { return false; }
        }

        public override bool CanWrite {
            get { return false; }
        }

        public override long Length {
            get { return parts[0].Length + parts[1].Length + parts[2].Length; }
        }

        public override long Position {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush() {
        }

        public override int Read(byte[] buffer, int offset, int count) {
            int read = 0;
            // Moves on to the next part when one is used up.
            while (read == 0 && count > 0 && part < parts.Length) {
                read = parts[part].Read(buffer, offset, count);
                if (read == 0) {
                    part++;
                }
            }
            position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) {
            throw new NotSupportedException();
        }
    }
}

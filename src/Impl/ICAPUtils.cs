/*
 * Implements the ICAP wire helpers: parsing a response's status line, header block and
 * Encapsulated offsets from a ReadStream, writing a body as chunks (whole or as a preview) to a
 * WriteStream, and decoding a chunked body into a destination stream. ReadRawICAPResponseHeaders
 * returns the CRLF-joined text that ParseICAPResponseHeaders splits into a dictionary. Chunk
 * writers end a body with a zero chunk, or with the "0; ieof" chunk when a preview already holds
 * the whole stream. The reader accepts either ending and reports ieof to its caller. The only
 * shared state is the static byte constants and the logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TELSALIA.ICAP.Client.Impl
{
    static class ICAPUtils
    {
        /// <summary>
        /// Ends each chunk's data, after its hex size line.
        /// </summary>
        internal static readonly byte[] crlf = Encoding.ASCII.GetBytes("\r\n");
        /// <summary>
        /// Terminating chunk: a zero size line followed by the empty line that closes the body.
        /// </summary>
        internal static readonly byte[] zeroChunk = Encoding.ASCII.GetBytes("0\r\n\r\n");
        /// <summary>
        /// Terminating chunk that also marks the end of the whole body inside a preview.
        /// </summary>
        internal static readonly byte[] zeroIeofChunk = Encoding.ASCII.GetBytes("0; ieof\r\n\r\n");

        private static log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ICAPUtils));

        /// <summary>
        /// Caps the copy buffer ReadChunkedBodyExpectIeof allocates, so a large declared chunk size
        /// does not allocate a buffer of that size.
        /// </summary>
        private const int ChunkCopyBufferSize = 81920;
        
        internal static string ReadICAPResponseLine(ReadStream stream) {
            return stream.ReadLine();
        }

        /// <summary>
        /// Splits into at most three parts, so a reason phrase with spaces stays whole: "ICAP/1.0
        /// 204 No Content" gives "204". A line without a reason phrase, such as "ICAP/1.0 204", has
        /// two parts and throws.
        /// </summary>
        internal static string ParseICAPResponseCode(string responseLine) {
            Logger.DebugFormat("Invoking ParseICAPResponseCode('{0}')", responseLine);
            string[] parts = responseLine.Split(new char[] { ' ' }, 3/*HTTP/x.y nnn Error*/);
            if (parts.Length != 3) {
                throw new InvalidOperationException("Unexpected response line: " + responseLine);
            }
            return parts[1];
        }

        /// <summary>
        /// Reads lines until the first empty line, which ends the header block, and returns them
        /// joined by CRLF.
        /// </summary>
        internal static string ReadRawICAPResponseHeaders(ReadStream stream) {
            Logger.Debug("Invoking ReadRawICAPResponseHeaders()");
            StringBuilder headers = new StringBuilder();
            string hdr;
            while ((hdr = stream.ReadLine()).Length != 0) {
                headers.Append(hdr).Append("\r\n");
            }
            string headersAsString = headers.ToString();
            Logger.DebugFormat("Original ICAP response Headers:\n{0}", headersAsString);

            // Fix multiline headers, as said in RFC822
            headersAsString = headersAsString.Replace("\r\n\t", ";  ");
            // A continuation line beginning with a space or tab is merged into the previous
            // header: "X-A: a\r\n b" becomes "X-A: a;  b", so each header then sits on one line.
            headersAsString = headersAsString.Replace("\r\n ", ";  ");
            Logger.DebugFormat("Modified ICAP response Headers (after consolidating multiline headers):\n{0}", headersAsString);
            
            return headersAsString;
        }

        internal static IDictionary<string, string> ParseICAPResponseHeaders(string headers) {
            Logger.DebugFormat("Invoking ParseICAPResponseHeaders('{0}')", headers);
            IDictionary<string, string> hdr = new Dictionary<string, string>();
            // A later header with the same name overwrites the earlier one; a line without a colon
            // makes nameValue[1] throw IndexOutOfRangeException.
            foreach (string line in headers.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] nameValue = line.Split(new char[] { ':' }, 2);
                hdr[nameValue[0]] = nameValue[1].Trim();
                Logger.DebugFormat("{0}:{1}", nameValue[0], hdr[nameValue[0]]);
            }
            return hdr;
        }

        /// <summary>
        /// Splits on spaces and commas and maps each name to its offset: "req-hdr=0, res-hdr=137,
        /// null-body=296" gives req-hdr 0, res-hdr 137, null-body 296. A repeated name keeps its
        /// last offset; a non-numeric offset throws.
        /// </summary>
        internal static IDictionary<string, int> ParseEncapsulatedHeader(string icapEncapsulatedHeader) {
            Logger.DebugFormat("Invoking ParseEncapsulatedHeader('{0}')", icapEncapsulatedHeader);
            string[] encapsulatedParts = icapEncapsulatedHeader.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new Dictionary<string, int>();

            foreach (string s in encapsulatedParts) {
                var keyval = s.Split(new char[]{'='}, 2);
                int val;
                if (!int.TryParse(keyval[1], out val)) {
                    throw new InvalidOperationException("Couldn't parse offset of Encapsulated entry: " + s);
                }
                result[keyval[0]] = val;
                Logger.DebugFormat("{0}:{1}", keyval[0], result[keyval[0]]);
            }
            return result;
        }

        // RFC 3507, Section 4.3.2
        internal static void SendStreamChunked(Stream fileStream, IStreamPair stream, int maxChunkSize) {
            while (fileStream.Position < fileStream.Length) {
                SendStreamPortionInChunk(fileStream, stream.WriteStream, maxChunkSize);
                // If the server has already sent bytes, stops at once without the zero chunk and
                // leaves the response for the caller to read.
                if (stream.ReadStream.DataAvailable) {
                    Logger.Debug("Got early response from ICAP Server. No more chunks will be sent");
                    return;
                }
            }
            SendZeroChunk(stream.WriteStream);
        }

        /// <summary>
        /// Makes one Read of up to maxChunkSize bytes and frames whatever it returns. For 300 bytes
        /// it writes "12c\r\n", the data, then CRLF. It returns the number of bytes read, which may
        /// be fewer than requested.
        /// </summary>
        internal static int SendStreamPortionInChunk(Stream fileStream, WriteStream socketConnection, int maxChunkSize) {
            if (maxChunkSize <= 0) {
                throw new ArgumentException("maxChunkSize should be positive");
            }
            byte[] buffer = new byte[maxChunkSize];
            int readSize = fileStream.Read(buffer, 0, buffer.Length);
            Logger.DebugFormat("Sending chunk of {0} bytes.", readSize);
            byte[] header = Encoding.ASCII.GetBytes(String.Format("{0:x}", readSize) + "\r\n");

            socketConnection.Write(header, 0, header.Length);
            socketConnection.Write(buffer, 0, readSize);
            socketConnection.Write(crlf, 0, crlf.Length);
            return readSize;
        }

        internal static void SendZeroChunk(Stream socketConnection) {
            Logger.Debug("Invoking SendZeroChunk()");
            socketConnection.Write(zeroChunk, 0, zeroChunk.Length);
        }

        internal static void SendZeroIeofChunk(Stream socketConnection) {
            Logger.Debug("Sending zero ieof chunk");
            socketConnection.Write(zeroIeofChunk, 0, zeroIeofChunk.Length);
        }
            
        /// <summary>
        /// Sends min(length, maxPreviewSize) bytes in chunks of at most maxChunkSize, then a
        /// terminator chosen by whether data remains.
        /// </summary>
        internal static void SendPreviewChunk(Stream fileStream, WriteStream socketConnection, int maxPreviewSize, int maxChunkSize) {
            if (maxPreviewSize < 0) {
                throw new ArgumentException("maxPreviewSize should not be negative");
            }
            if (maxChunkSize <= 0) {
                throw new ArgumentException("maxChunkSize should be positive");
            }
            // Example: length 5000, preview 4096, chunk 1024 sends 4096 bytes, and because
            // position 4096 < 5000 it ends with a plain zero chunk. Length 1000 sends one
            // 1000-byte chunk and ends with ieof. A preview size of 0 sends no data chunk.
            int left = Math.Min((int) fileStream.Length, maxPreviewSize) /* we won't read files whose length > 2 ^ 31*/;
            Logger.DebugFormat("Preview size: {0}", left);
            while (left > 0) {
                // Subtracts the bytes actually read, so short reads only produce more, smaller
                // chunks.
                left -= SendStreamPortionInChunk(fileStream, socketConnection, Math.Min(maxChunkSize, left));
            }
            if (fileStream.Position < fileStream.Length) {
                SendZeroChunk(socketConnection);
            } else {
                SendZeroIeofChunk(socketConnection);
            }
        }

        /// <summary>
        /// True only when the next line is empty, meaning the expected CRLF came next.
        /// </summary>
        internal static bool ReadCRLF(ReadStream stream) {
            return stream.ReadLine().Length == 0;
        }

        internal static void ReadChunkedBody(ReadStream stream, WriteStream streamDest, long? limitDest) {
            bool ieof;
            ReadChunkedBodyExpectIeof(stream, streamDest, limitDest, out ieof);
            if (ieof) {
                throw new InvalidOperationException("Unexpected ieof chunk");
            }
        }

        /// <summary>
        /// Decodes chunks into streamDest until a zero chunk, or until limitDest bytes have been
        /// written. ieof is set only when the terminating header is exactly "0; ieof".
        /// </summary>
        internal static void ReadChunkedBodyExpectIeof(ReadStream stream, WriteStream streamDest, long? limitDest, out bool ieof) {
            ieof = false;
            
            long? limit = limitDest;
            string chunkHeader;
            while (true) {
                chunkHeader = stream.ReadLine();
                // Skips up to three empty lines before a chunk header; a fourth empty line reaches
                // the parse and throws.
                int badOffsetRecoveryCount = 3;
                while (chunkHeader.Length == 0 && badOffsetRecoveryCount > 0) {
                    Logger.Debug("Bad offset recovery: just read an empty line where I expected a chunk delimiter. Read the spec, ICAP implementor!");
                    chunkHeader = stream.ReadLine();
                    --badOffsetRecoveryCount;
                }
                
                int chunkSize;
                // Any chunk extension other than the exact "0; ieof" fails to parse and throws. A
                // hex value such as "FFFFFFFF" parses as -1 and is rejected below.
                if (!int.TryParse(chunkHeader, System.Globalization.NumberStyles.HexNumber, null, out chunkSize)) {
                    if (chunkHeader == "0; ieof") {
                        chunkSize = 0;
                        ieof = true;
                    } else {
                        throw new InvalidOperationException("Can't parse chunk size: " + chunkHeader);
                    }
                }
                if (chunkSize < 0) {
                    throw new InvalidOperationException("Can't parse chunk size: " + chunkHeader);
                }
                if (chunkSize == 0) break;
                // Example: with limit 100, a 0x40 chunk copies 64 bytes and leaves 36. A second
                // 0x40 chunk is cut to 36; the limit then reaches 0 and the method returns.
                if (limit.HasValue && limit.Value < chunkSize) {
                    chunkSize = (int)limit.Value;
                }

                byte[] b = new byte[Math.Min(chunkSize, ChunkCopyBufferSize)];

                int beginIndex = 0;
                while (beginIndex != chunkSize) {
                    int read = stream.Read(b, 0, Math.Min(b.Length, chunkSize - beginIndex));
                    // A zero-byte read means the stream ended inside the chunk; the count check
                    // below turns that into an exception.
                    if (read == 0) break;
                    streamDest.Write(b, 0, read);
                    beginIndex += read;
                }
                // checking read count
                if (beginIndex != chunkSize) {
                    throw new InvalidOperationException("Unexpected end of stream");
                }
                if (limit.HasValue) {
                    limit -= chunkSize;
                    if (limit == 0) {
                        Logger.Debug("(we are not allowed to write anything more to destination stream, so simply exit)");
                        // Returns without reading the chunk's CRLF or any later chunk, so those
                        // bytes stay in the stream.
                        return;
                    }
                }
                
                if (!ReadCRLF(stream)) {
                    throw new InvalidOperationException("Expected CRLF at the chunk ending");
                }
            }
            // After the zero chunk's size line, the empty line that ends the body must follow.
            if (!ReadCRLF(stream)) {
                throw new InvalidOperationException("Expected CRLF at the chunk ending");
            }
        }
    }
}

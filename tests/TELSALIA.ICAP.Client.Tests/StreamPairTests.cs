/*
 * Drives the client without a network, through an IStreamPair whose read side replays a fixed ICAP
 * reply and whose write side collects the request in a MemoryStream. Check turns preview off, lets
 * each test adjust the settings, sends ServerTests.Clean, and returns both the parsed response and
 * the request text. Tests can therefore assert on the exact bytes sent and on how good or
 * malformed replies are read.
 */
using System;
using System.IO;
using System.Text;

using TELSALIA.ICAP.Client.Impl;
using Xunit;

namespace TELSALIA.ICAP.Client.Tests {
    /// <summary>
    /// The protocol rules the client rests on, through Factory.CreateClient(IStreamPair) with a
    /// reply held in memory and the request caught in memory.
    /// </summary>
    public class StreamPairTests {
        private class MemoryReadStream : ReadStream {
            private readonly MemoryStream reply;
            // A small buffer, so that lines and chunks cross its refills.
            private readonly ReadStreamImpl impl = new ReadStreamImpl(7);

            public MemoryReadStream(string reply) {
                this.reply = new MemoryStream(Encoding.ASCII.GetBytes(reply));
            }

            protected override Stream BaseStream {
                get { return reply; }
            }

            /// <summary>
            /// Reports false even when impl holds buffered bytes.
            /// </summary>
            public override bool DataAvailable {
                get { return false; }
            }

            public override string ReadLine() {
                return impl.ReadLine(reply);
            }

            /// <summary>
            /// Goes through impl, so bytes that a ReadLine pulled into the 7-byte buffer beyond its
            /// line are returned before more of the reply is read.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) {
                return impl.Read(reply, buffer, offset, count);
            }
        }

        private class MemoryStreamPair : IStreamPair {
            public MemoryStreamPair(string reply, MemoryStream request) {
                ReadStream = new MemoryReadStream(reply);
                WriteStream = new WriteStreamDefault(request);
            }

            public ReadStream ReadStream { get; private set; }

            public WriteStream WriteStream { get; private set; }

            /// <summary>
            /// Leaves both memory streams open after the client is done with the pair.
            /// </summary>
            public void Dispose() {
            }
        }

        private const string NoContent = "ICAP/1.0 204 No Content\r\nISTag: \"t1\"\r\n\r\n";

        private static IICAPResponse Check(string reply, Action<IICAPSettings> set, out string request) {
            Factory factory = new Factory();
            IICAPSettings settings = factory.CreateSettings();
            settings.Preview = false;
            set(settings);
            MemoryStream sent = new MemoryStream();
            IICAPResponse response = factory.CreateClient(new MemoryStreamPair(reply, sent)).CheckFile(ServerTests.Clean, settings);
            request = Encoding.ASCII.GetString(sent.ToArray());
            return response;
        }

        private static string Base64(string text) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void RefusalsAreViolationsAndUnofferedNoContentThrows() {
            string request;
            // A 500 refusal counts as a violation, and its ISTag is still read with the quotes
            // removed.
            IICAPResponse refused = Check("ICAP/1.0 500 Server Error\r\nISTag: \"t1\"\r\n\r\n", s => { }, out request);
            Assert.True(refused.IsViolation);
            Assert.Equal("t1", refused.ISTag);
            Assert.False(Check(NoContent, s => { }, out request).IsViolation);
            // A 204 that the request did not allow throws instead of being read as a pass.
            Assert.Throws<InvalidOperationException>(() => Check(NoContent, s => s.Allow204 = false, out request));
        }

        [Fact]
        public void RequestCarriesClientIdentity() {
            string request;
            Check(NoContent, s => { }, out request);
            // With default settings both values go out Base64-encoded from UTF-8. Turning
            // EncodeAuthentication off sends the user in plain text, and an empty HTTPUser drops
            // Authorization.
            Assert.Contains("\r\nX-Authenticated-User: " + Base64("Local://user.name") + "\r\n", request);
            Assert.Contains("\r\nAuthorization: Basic " + Base64("user:password") + "\r\n", request);

            Check(NoContent, s => { s.EncodeAuthentication = false; s.HTTPUser = ""; }, out request);
            Assert.Contains("\r\nX-Authenticated-User: Local://user.name\r\n", request);
            Assert.DoesNotContain("Authorization:", request);

            Check(NoContent, s => s.AuthenticateClient = false, out request);
            Assert.DoesNotContain("X-Authenticated-User", request);
        }

        [Fact]
        public void EncapsulatedOffsetsCountTheHTTPHeaders() {
            string request;
            Check(NoContent, s => { }, out request);
            // Offsets count from the first byte after the ICAP headers' blank line, so req-body
            // equals the length of the encapsulated HTTP header block including its own blank
            // line.
            int http = request.IndexOf("\r\n\r\n") + 4;
            int body = request.IndexOf("\r\n\r\n", http) + 4;
            Assert.Contains("Encapsulated: req-hdr=0, req-body=" + (body - http) + "\r\n", request);
            Assert.Contains("Content-Type: text/plain\r\n", request);

            Check(NoContent, s => s.Method = "RESPMOD", out request);
            http = request.IndexOf("\r\n\r\n") + 4;
            int response = request.IndexOf("\r\n\r\n", http) + 4;
            body = request.IndexOf("\r\n\r\n", response) + 4;
            Assert.Contains("Encapsulated: req-hdr=0, res-hdr=" + (response - http) + ", res-body=" + (body - http) + "\r\n", request);
            Assert.StartsWith("GET /file.txt HTTP/1.1\r\n", request.Substring(http));
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", request.Substring(response));
            // The file name is URL-encoded into the request line: the space becomes + and é
            // becomes its UTF-8 bytes %c3%a9.
            Check(NoContent, s => { s.Method = "RESPMOD"; s.FileName = "my résumé.txt"; }, out request);
            Assert.Contains("\r\n\r\nGET /my+r%c3%a9sum%c3%a9.txt HTTP/1.1\r\n", request);

            // A lower-case method name is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Check(NoContent, s => s.Method = "reqmod", out request));
        }

        [Fact]
        public void PreviewHoldingTheWholeFileEndsWithIeof() {
            string request;
            Check(NoContent, s => { s.Preview = true; s.PreviewSizeInBytes = 4096; }, out request);
            Assert.Contains("\r\nPreview: 4096\r\n", request);
            // The 14-byte file fits inside the 4096-byte preview, so it goes as one chunk followed
            // by the 0; ieof terminator.
            Assert.EndsWith("\r\n" + Encoding.ASCII.GetString(ServerTests.Clean) + "\r\n0; ieof\r\n\r\n", request);
        }

        /// <summary>
        /// Each reply is expected to throw: a 200 with no Encapsulated header, a res-body chunk
        /// size "zz" that is not hex, a reply whose chunks end with the ieof extension, and a
        /// status line without the ICAP version.
        /// </summary>
        [Theory]
        [InlineData("ICAP/1.0 200 OK\r\nISTag: \"t1\"\r\n\r\n")]
        [InlineData("ICAP/1.0 200 OK\r\nEncapsulated: res-hdr=0, res-body=5\r\n\r\nH\r\n\r\nzz\r\n")]
        [InlineData("ICAP/1.0 200 OK\r\nEncapsulated: req-hdr=0, req-body=5\r\n\r\nH\r\n\r\n2\r\nab\r\n0; ieof\r\n\r\n")]
        [InlineData("OK\r\n\r\n")]
        public void MalformedRepliesThrow(string reply) {
            string request;
            Assert.Throws<InvalidOperationException>(() => Check(reply, s => { }, out request));
        }

        [Fact]
        public void ReplyHeadersFoldContinuationLines() {
            string request;
            // res-body=8 is the length of "H: 1\r\n\r\n". The tab-led continuation line is joined
            // to X-Note with a semicolon, and a 200 carrying res-hdr counts as a violation.
            IICAPResponse response = Check("ICAP/1.0 200 OK\r\nX-Note: one\r\n\ttwo\r\nEncapsulated: res-hdr=0, res-body=8\r\n\r\nH: 1\r\n\r\n0\r\n\r\n", s => { }, out request);
            Assert.Equal("one;  two", response.ICAPResponseHeaders["X-Note"]);
            Assert.True(response.IsViolation);
        }
    }
}

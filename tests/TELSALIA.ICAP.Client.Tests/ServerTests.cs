/*
 * Runs the client end to end against a live ICAP server and expects it to flag any file containing
 * Marker while passing Clean. Each check builds fresh settings and uses a fresh client.
 * EchoSettings turns off 204 and preview so the server answers 200 with the request echoed back.
 * That lets the tests read what the client actually sent through ResponseHTTPHeadersStream and
 * ResponseBodyStream.
 */
using System;
using System.IO;
using System.Text;

using Xunit;

namespace TELSALIA.ICAP.Client.Tests {
    /// <summary>
    /// One test for each use of the client, against c-icap with ClamAV on localhost:1344
    /// (icap-server/start).
    /// </summary>
    public class ServerTests {
        internal const string Marker = "ICAP-CLIENT-TEST-VIOLATION";
        internal static readonly byte[] Clean = Encoding.ASCII.GetBytes("a clean file\r\n");
        internal static readonly byte[] Infected = Encoding.ASCII.GetBytes("a file with " + Marker + "\r\n");

        private static IICAPSettings Settings() {
            IICAPSettings settings = new Factory().CreateSettings();
            settings.Server = "localhost";
            settings.Path = "/srv_clamav";
            return settings;
        }

        private static IICAPSettings EchoSettings() {
            IICAPSettings settings = Settings();
            settings.Allow204 = false;
            settings.Preview = false;
            return settings;
        }

        private static IICAPResponse Check(byte[] file, IICAPSettings settings) {
            return new Factory().CreateClient().CheckFile(file, settings);
        }

        private static string Text(Stream stream) {
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// 50 * 1024 = 51200 bytes of 'x' come before the tail, well beyond the 4096-byte preview
        /// and the 10-byte scan cap used below. A marker tail therefore sits where only the part
        /// after the preview or cap would carry it.
        /// </summary>
        private static byte[] Large(string tail) {
            return Encoding.ASCII.GetBytes(new string('x', 50 * 1024) + tail);
        }

        [Fact]
        public void ChecksPathStreamAndBytes() {
            // The temp file is overwritten on each run and left in place.
            string path = Path.Combine(Path.GetTempPath(), "icap-client-clean.txt");
            File.WriteAllBytes(path, Clean);
            IICAPClient client = new Factory().CreateClient();

            // With the default Allow204 the clean file gets 204 No Content; the three calls cover
            // the path, stream and byte-array overloads.
            IICAPResponse clean = client.CheckFile(path, Settings());
            Assert.False(clean.IsViolation);
            Assert.Contains("204", clean.ICAPResponseLine);
            Assert.True(client.CheckFile(new MemoryStream(Infected), Settings()).IsViolation);
            Assert.True(client.CheckFile(Infected, Settings()).IsViolation);
        }

        [Fact]
        public void RespmodCatchesBlockPageByBodyPattern() {
            IICAPSettings settings = Settings();
            settings.Method = "RESPMOD";
            settings.ICAPResponseBodyViolations = "VIRUS FOUND";
            Assert.False(Check(Clean, settings).IsViolation);
            Assert.True(Check(Infected, settings).IsViolation);
        }

        [Fact]
        public void PostSendsMultipartWithItsWholeLength() {
            IICAPSettings settings = EchoSettings();
            settings.UsePost = true;
            IICAPResponse response = Check(Clean, settings);

            string headers = Text(response.ResponseHTTPHeadersStream);
            string body = Text(response.ResponseBodyStream);
            Assert.StartsWith("POST /", headers);
            // The echoed Content-Length must equal the whole multipart body, head and closing
            // boundary included, which is why MultiPartStream.Length adds all its parts; character
            // and byte counts agree here because the body is ASCII.
            Assert.Contains("Content-Length: " + body.Length + "\r\n", headers);
            Assert.EndsWith("--\r\n", body);
            Assert.True(Check(Large(Marker), settings).IsViolation);
        }

        [Fact]
        public void PreviewContinuesOrEndsWithIeof() {
            IICAPSettings settings = Settings();
            settings.PreviewSizeInBytes = 4096;
            // Longer than the preview: 100 Continue, then the rest, where the marker is.
            Assert.True(Check(Large(Marker), settings).IsViolation);
            // This file has the same 51200-byte size but no marker, so the previous result comes
            // from the content after the preview, not from the size.
            Assert.False(Check(Large(""), settings).IsViolation);
            // Within the preview: "0; ieof", and the server answers at once.
            Assert.False(Check(Clean, settings).IsViolation);
        }

        [Fact]
        public void PatternsMatchStatusLineHeadersAndBodyIgnoringCase() {
            Func<Action<IICAPSettings>, bool> check = set => {
                IICAPSettings settings = EchoSettings();
                set(settings);
                return Check(Clean, settings).IsViolation;
            };
            // With no patterns an echoed 200 is not a violation, so each true below comes from its
            // pattern alone. "nothing;200 ok" shows that one matching entry of a semicolon list is
            // enough and that case is ignored against "200 OK".
            Assert.False(check(s => { }));
            Assert.True(check(s => s.ICAPStatusLineViolations = "nothing;200 ok"));
            Assert.True(check(s => s.ICAPResponseHeadersViolations = "istag"));
            Assert.True(check(s => s.ICAPResponseBodyViolations = ";A CLEAN"));
            // The body patterns are matched against the encapsulated HTTP headers too.
            Assert.True(check(s => s.ICAPResponseBodyViolations = "pragma: no-cache"));
            Assert.False(check(s => s.ICAPResponseBodyViolations = "absent;words"));
        }

        [Fact]
        public void ResponseShowsLineHeadersAndStreams() {
            IICAPResponse response = Check(Clean, EchoSettings());

            Assert.Equal("ICAP/1.0 200 OK", response.ICAPResponseLine);
            Assert.NotEmpty(response.ISTag);
            // The ISTag property has its quotes stripped, while the raw header value keeps them.
            Assert.Equal(response.ISTag, ((string) response.ICAPResponseHeaders["ISTag"]).Trim('"'));
            Assert.Contains("Encapsulated: req-hdr=0, req-body=", response.ICAPResponseHeadersRaw);
            Assert.StartsWith("PUT /file.txt HTTP/1.1\r\n", Text(response.ResponseHTTPHeadersStream));
            Assert.Equal(Encoding.ASCII.GetString(Clean), Text(response.ResponseBodyStream));
        }

        [Fact]
        public void SizeCapsLimitWhatIsSentAndRead() {
            IICAPSettings settings = EchoSettings();
            settings.MaximumScanSizeInBytes = 10;
            // Only the first 10 bytes are sent, so the marker starting at byte 51200 is never
            // scanned and the echoed body is 10 bytes long.
            IICAPResponse response = Check(Large(Marker), settings);
            Assert.False(response.IsViolation);
            Assert.Equal(10, response.ResponseBodyStream.Length);

            settings = EchoSettings();
            settings.UseResponseBodySizeLimit = true;
            settings.ResponseBodySizeLimit = 100;
            Assert.Equal(100, Check(Large(""), settings).ResponseBodyStream.Length);
        }
    }
}

/*
 * Scans a file with an ICAP server by wrapping its bytes in a made-up HTTP request (REQMOD) or
 * HTTP response (RESPMOD) and judging the server's reply. Each public CheckFile turns its input
 * into a stream and calls CheckFileImpl, which gets a stream pair and runs ICAPMethodImpl. That
 * method may cap and multipart-wrap the stream, builds the HTTP headers, and then builds the ICAP
 * headers, whose Encapsulated offsets come from those header lengths. It sends both, sends the
 * body in chunks with or without preview, and reads the response line. The status code selects
 * HandleICAP204, HandleICAP200 or HandleICAPError; each builds an ICAPResponse, and only the 200
 * path derives IsViolation from settings-driven text matches and the Encapsulated header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Security;
using System.IO;
using System.Web;
using log4net;

namespace TELSALIA.ICAP.Client.Impl {
	class ICAPClient : IICAPClient {
		/// <summary>
		/// Chunk size of 8192 bytes, passed to every chunked send in ICAPMethodImpl, preview
		/// included.
		/// </summary>
		private const Int32 maxChunkSize = 8 * 1024;
		/// <summary>
		/// Multipart boundary shared by the POST Content-Type header and the MultiPartStream that
		/// frames the body; both must use the same value for the parts to be separable.
		/// </summary>
		private static readonly string boundary = "wbIHcpITQYbmNC6w0rVyzEfWeDk35yiGFwxf0VfC";
		/// <summary>
		/// Compared against settings.Method with exact, case-sensitive equality; any other method
		/// value throws InvalidOperationException while headers are built.
		/// </summary>
		internal const string REQMOD = "REQMOD";
		internal const string RESPMOD = "RESPMOD";
		private static ILog Logger = log4net.LogManager.GetLogger(typeof(ICAPClient));

		/// <summary>
		/// Stream pair given to the second constructor; when set, GetSocketStreamPair returns it
		/// instead of connecting to settings.Server.
		/// </summary>
		private readonly IStreamPair socketStreamPairOverride;

		[SecurityCritical]
		public IICAPResponse CheckFile(string filePath, IICAPSettings settings) {
			// Overwrites FileName on the caller's settings, so the request path and the PUT
			// content type use the file's own name; for example, C:\in\a b.txt gives a b.txt.
			settings.FileName = Path.GetFileName(filePath);
			// FileShare.Read lets other readers keep the file open; the file stays open until
			// CheckFileImpl has built the whole response.
			using(FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				Logger.Debug("Using file: " + filePath);
				return CheckFileImpl(fileStream, settings);
			}
		}

		/// <summary>
		/// The caller keeps ownership of the stream and must pass it at position 0, which
		/// ICAPMethodImpl enforces.
		/// </summary>
		public IICAPResponse CheckFile(Stream fileStream, IICAPSettings settings) {
			return CheckFileImpl(fileStream, settings);
		}

		public IICAPResponse CheckFile(byte[] fileContents, IICAPSettings settings) {
			// A new MemoryStream starts at position 0, which meets ICAPMethodImpl's precondition.
			using (MemoryStream fileStream = new MemoryStream(fileContents)) {
				return CheckFileImpl(fileStream, settings);
			}
		}

		private IICAPResponse CheckFileImpl(Stream fileStream, IICAPSettings settings) {
			if (settings == null) {
				throw new ArgumentNullException("settings should not be null");
			}
			
			// The stream pair, whether injected or newly connected, is disposed when this block
			// exits, including after an exception.
			using(IStreamPair socket = GetSocketStreamPair(settings)) {
				IICAPResponse response = ICAPMethodImpl(fileStream, settings, socket);
				Logger.Debug("Violation: " + response.IsViolation);
				return response;
			}
		}

		public ICAPClient() { }

		public ICAPClient(IStreamPair socketStreamPair) {
			socketStreamPairOverride = socketStreamPair;
		}

		/// <summary>
		/// Chooses the HTTP message to encapsulate: REQMOD fills only reqHeader, and RESPMOD fills
		/// a GET request head plus a 200 response head; the bodies stay empty because the file is
		/// streamed separately.
		/// </summary>
		private static EncapsulatedEntity MakeFakeHTTPHeader(IICAPSettings settings, long fileSize) {
			EncapsulatedEntity ent = new EncapsulatedEntity();

			if (settings.Method == REQMOD) {
				ent.reqHeader = MakeFakeHTTPRequestHeader(settings, fileSize);
			} else if (settings.Method == RESPMOD) {
				ent = MakeFakeHTTPResponseHeader(settings.FileName, settings.HTTPServer, fileSize);
			} else {
				throw new InvalidOperationException("Unsupported method: " + settings.Method);
			}

			return ent;
		}

		/// <summary>
		/// Builds the REQMOD request head: a multipart POST when UsePost is set, otherwise a PUT
		/// whose content type comes from the file name. Content-Length is fileSize, which for POST
		/// is the length of the multipart-wrapped stream. For example, FileName a b.txt with
		/// HTTPServer h gives PUT /a+b.txt HTTP/1.1 and Host: h, because UrlEncode turns the space
		/// into +.
		/// </summary>
		private static byte[] MakeFakeHTTPRequestHeader(IICAPSettings settings, long fileSize) {
			string method;
			string contentType;

			if (settings.UsePost) {
				method = "POST";
				contentType = "multipart/form-data; boundary=" + boundary;
			} else {
				method = "PUT";
				contentType = MimeTypes.GetMimeType(settings.FileName);
			}

			// An empty HTTPUser omits the line; otherwise user:password is UTF-8 encoded, Base64
			// encoded and ended with CRLF, so it fills {5} as a complete header line.
			string authorizationHeader = settings.HTTPUser.Length == 0 ? "" : "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.HTTPUser + ":" + settings.HTTPPassword)) + "\r\n";

			// Placeholders: {0} host, {1} encoded file name, {2} length, {3} content type, {4}
			// method and {5} the optional Authorization line; the lone CRLF ends the header block.
			const string httpTemplate = "{4} /{1} HTTP/1.1\r\n" +
			                            "Host: {0}\r\n" +
			                            "Content-Length: {2}\r\n" +
			                            "{5}" +
			                            "Accept: text/plain\r\n" +
			                            "Accept-Encoding: gzip, deflate\r\n" +
			                            "Pragma: no-cache\r\n" +
			                            "User-Agent: Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)\r\n" +
			                            "Content-Type: {3}\r\n" +
			                            "\r\n";

			// Encoding.ASCII replaces any non-ASCII character with '?'; the file name is
			// unaffected because UrlEncode has already escaped it to ASCII.
			return Encoding.ASCII.GetBytes(string.Format(httpTemplate, settings.HTTPServer, HttpUtility.UrlEncode(settings.FileName), fileSize, contentType, method, authorizationHeader));
		}

		/// <summary>
		/// Builds only a response head, always status 200 with an octet-stream type and the given
		/// length.
		/// </summary>
		private static EncapsulatedEntity MakeFakeHTTPResponseHeader(long fileSize) {
			EncapsulatedEntity ent = new EncapsulatedEntity();
			ent.resHeader = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 200 OK\r\n" +
				"Content-Type: application/octet-stream\r\n" +
				"Content-Length: {0}\r\n" +
				"Cache-Control: no-cache\r\n" +
				"\r\n", fileSize));
			return ent;
		}

		/// <summary>
		/// Pairs a GET request head for the origin host with the response head, so RESPMOD carries
		/// both a req-hdr and a res-hdr section.
		/// </summary>
		private static EncapsulatedEntity MakeFakeHTTPResponseHeader(string fileName, string originHost, long fileSize) {
			EncapsulatedEntity ent = new EncapsulatedEntity();
			string reqHeaderTemplate = "GET /{0} HTTP/1.1\r\n" +
				"Host: {1}\r\n" +
				"\r\n";
			// The file name is URL-encoded into the path, as in the REQMOD request line.
			ent.reqHeader = Encoding.ASCII.GetBytes(string.Format(reqHeaderTemplate, HttpUtility.UrlEncode(fileName), originHost));
			// Only resHeader is taken from the helper's entity; its other fields are discarded.
			ent.resHeader = MakeFakeHTTPResponseHeader(fileSize).resHeader;
			return ent;
		}

		private static string MakeEncapsulatedHeader(IICAPSettings settings, int hdrlength) {
			if (settings.Method == REQMOD) {
				return "Encapsulated: req-hdr=0, req-body=" + hdrlength;
			} else if (settings.Method == RESPMOD) {
				return "Encapsulated: res-hdr=0, res-body=" + hdrlength;
			} else {
				throw new InvalidOperationException("Unsupported method: " + settings.Method);
			}
		}

		/// <summary>
		/// Offsets are byte counts from the start of the encapsulated data. For RESPMOD with a
		/// 40-byte request head and a 90-byte response head this gives req-hdr=0, res-hdr=40,
		/// res-body=130. For REQMOD with a 200-byte request head it gives req-hdr=0, req-body=200.
		/// </summary>
		private static string MakeEncapsulatedHeader(IICAPSettings settings, EncapsulatedEntity encapsulatedEntity) {
			if (settings.Method == REQMOD) {
				return "Encapsulated: req-hdr=0, req-body=" + encapsulatedEntity.reqHeader.Length;
			} else if (settings.Method == RESPMOD) {
				if (encapsulatedEntity.reqHeader != null) {
					return string.Format("Encapsulated: req-hdr=0, res-hdr={0}, res-body={1}", encapsulatedEntity.reqHeader.Length, encapsulatedEntity.reqHeader.Length + encapsulatedEntity.resHeader.Length);
				} else {
					return string.Format("Encapsulated: res-hdr=0, res-body={0}", encapsulatedEntity.resHeader.Length);
				}
			} else {
				throw new InvalidOperationException("Unsupported method: " + settings.Method);
			}
		}

		private static byte[] MakeICAPHeader(IICAPSettings settings, EncapsulatedEntity ent) {
			string icapReqHeaders = settings.Method + " icap://" + settings.Server + ":" + settings.Port + settings.Path + settings.Query + " ICAP/1.0\r\n";
			string icapOptHeaders = "";
			
			icapOptHeaders = icapOptHeaders + "Host: " + settings.Server + "\r\n";

			if (settings.Allow204) {
				icapOptHeaders = icapOptHeaders + "Allow: 204\r\n";
			}

			if (settings.Preview) {
				// PreviewSizeInBytes is sent as is, so the default of 0 advertises a zero-byte
				// preview.
				icapOptHeaders = icapOptHeaders + "Preview: " + settings.PreviewSizeInBytes + "\r\n";
			}

			if (settings.AuthenticateClient) {
				string authenticationUserName = settings.AuthenticationUsername;
				if (settings.EncodeAuthentication) {
					// Base64 of the UTF-8 bytes, applied only to the user name value and not to
					// the header name.
					authenticationUserName = Convert.ToBase64String(Encoding.UTF8.GetBytes(authenticationUserName));
				}
				icapOptHeaders = icapOptHeaders + settings.AuthenticationClientHeader + ": " + authenticationUserName + "\r\n";
			}

			// The Encapsulated offsets must match the HTTP header bytes that ICAPMethodImpl sends
			// next, concatenated as reqHeader then resHeader.
			icapOptHeaders = icapOptHeaders + MakeEncapsulatedHeader(settings, ent) + "\r\n";
			
			// The empty line ends the ICAP header block; the encapsulated HTTP headers follow
			// directly.
			icapOptHeaders = icapOptHeaders + "\r\n";

			return Encoding.ASCII.GetBytes(icapReqHeaders + icapOptHeaders);
		}

		/// <summary>
		/// Returns true only for a REQMOD answered with res-body, where the server replaced the
		/// request with an HTTP response. A missing expected section throws rather than being
		/// guessed.
		/// </summary>
		private static bool GetViolationStatusFromEncapsulatedHeader(IICAPSettings settings, IDictionary<string, int> encDict) {
			if (settings.Method == REQMOD) {
				if (encDict.ContainsKey("req-body")) {
					return false;
				} else if (encDict.ContainsKey("res-body")) {
					Logger.Info("Got HTTP response for REQMOD method, marking as Violation");
					return true;
				} else {
					throw new InvalidOperationException("Expected either req-body or res-body in Encapsulated header");
				}
			} else if (settings.Method == RESPMOD) {
				if (encDict.ContainsKey("res-body")) {
					return false;
				} else {
					throw new InvalidOperationException("Expected res-body in Encapsulated header");
				}
			} else {
				throw new InvalidOperationException("Unsupported method: " + settings.Method);
			}
		}

		/// <summary>
		/// Splits violations on ';', dropping empty entries but not trimming, so 'a; b' searches
		/// for ' b' with its leading space. Each item is a case-insensitive substring test, and the
		/// first hit returns true; for example, 'virus;blocked' against '403 Blocked' matches on
		/// 'blocked'. Null or empty violations return false without scanning.
		/// </summary>
		private static bool FindViolationsInText(string violations, string text, string area) {
			if (String.IsNullOrEmpty(violations))
				return false;

			String[] violationItems = violations.Split(new []{";"}, StringSplitOptions.RemoveEmptyEntries);
			foreach (var item in violationItems) {
				Logger.Debug("Checking " + area + " for blocking text: " + item);
				if (-1 != text.IndexOf(item, StringComparison.OrdinalIgnoreCase)) {
					Logger.Info("Found blocking text in " + area + ":" + item);
					return true;
				}
			}
			return false;
		}

		private static bool FindViolationInICAPStatusLine(IICAPSettings settings, String statusLine) {
			return FindViolationsInText(settings.ICAPStatusLineViolations, statusLine, "ICAP status line");
			
		}

		private static bool FindViolationInICAPHeaders(IICAPSettings settings, String headers) {
			return FindViolationsInText(settings.ICAPResponseHeadersViolations, headers, "ICAP response headers");
			
		}

		private static bool FindViolationInHTTPHeaders(IICAPSettings settings, String headers) {
			return FindViolationsInText(settings.ICAPResponseBodyViolations, headers, "HTTP headers");
			
		}

		private static bool FindViolationInHTTPBody(IICAPSettings settings, String body) {
			return FindViolationsInText(settings.ICAPResponseBodyViolations, body, "HTTP body");
			
		}
		/// <summary>
		/// Returns the offset where the adapted body starts, which equals the total length of the
		/// HTTP headers before it. REQMOD prefers req-body and falls back to res-body, matching
		/// GetViolationStatusFromEncapsulatedHeader.
		/// </summary>
		private static int GetAdaptedBodyOffsetFromEncapsulatedHeader(IICAPSettings settings, IDictionary<string, int> encDict) {
			int adaptedBodyOffset;
			if (settings.Method == REQMOD) {
				if (encDict.TryGetValue("req-body", out adaptedBodyOffset)) {
					return adaptedBodyOffset;
				} else if (encDict.TryGetValue("res-body", out adaptedBodyOffset)) {
					return adaptedBodyOffset;
				} else {
					throw new InvalidOperationException("Expected either req-body or res-body in Encapsulated header");
				}
			} else if (settings.Method == RESPMOD) {
				if (encDict.TryGetValue("res-body", out adaptedBodyOffset)) {
					return adaptedBodyOffset;
				} else {
					throw new InvalidOperationException("Expected res-body in Encapsulated header");
				}
			} else {
				throw new InvalidOperationException("Unsupported method: " + settings.Method);
			}
		}


		/// <summary>
		/// Returns the injected pair if there is one, otherwise connects a new TcpClient;
		/// CheckFileImpl's using block disposes whatever is returned.
		/// </summary>
		private IStreamPair GetSocketStreamPair(IICAPSettings settings) {
			if (socketStreamPairOverride != null) {
				return socketStreamPairOverride;
			}

			TcpClient socket = new TcpClient();
			try {
				socket.Connect(settings.Server, settings.Port);
			} catch {
				socket.Dispose();
				throw;
			}
			NetworkStream networkStream = socket.GetStream();
			// The timeout applies to reads and writes on the connected stream, not to Connect
			// itself.
			networkStream.ReadTimeout = settings.ConnectionTimeoutInMs;
			networkStream.WriteTimeout = settings.ConnectionTimeoutInMs;

			return new NetworkStreamPair(networkStream);
		}

		/// <summary>
		/// Builds a non-violation result for 204 (no modification): only the ICAP headers are read,
		/// and both HTTP streams stay null because a 204 carries no encapsulated body.
		/// </summary>
		private static IICAPResponse HandleICAP204(String responseLine, ReadStream stream) {
			Logger.Debug("Handling ICAP 204 Response");

			ICAPResponse response = new ICAPResponse();
			string icapHeaderText = ICAPUtils.ReadRawICAPResponseHeaders(stream);
			var icapHeaders = ICAPUtils.ParseICAPResponseHeaders(icapHeaderText);

			response.ICAPResponseHeadersRaw = icapHeaderText;
			response.ICAPResponseHeaders = icapHeaders as IDictionary;

			response.ICAPResponseLine = responseLine;
			response.IsViolation = false;

			response.ResponseHTTPHeadersStream = null;
			response.ResponseBodyStream = null;

			return response;
		}

		/// <summary>
		/// IsViolation starts false and each check ORs into it, so any single hit marks a violation
		/// and a later check cannot clear it. The checks run in the order the parts arrive on the
		/// stream: status line, ICAP headers, Encapsulated sections, HTTP headers, then body.
		/// </summary>
		private static IICAPResponse HandleICAP200(String responseLine, ReadStream stream, IICAPSettings settings) {
			Logger.Debug("Handling ICAP 200 Response");

			ICAPResponse response = new ICAPResponse();

			response.IsViolation = false;

			response.ICAPResponseLine = responseLine;
			response.IsViolation |= FindViolationInICAPStatusLine(settings, response.ICAPResponseLine);

			String icapHeaderText = ICAPUtils.ReadRawICAPResponseHeaders(stream);
			response.ICAPResponseHeadersRaw = icapHeaderText;
			response.IsViolation |= FindViolationInICAPHeaders(settings, icapHeaderText);

			var icapHeaders = ICAPUtils.ParseICAPResponseHeaders(icapHeaderText);
			response.ICAPResponseHeaders = icapHeaders as IDictionary;

			// Without Encapsulated there is no way to tell where the headers end and the body
			// begins, so the response is rejected.
			if (!icapHeaders.ContainsKey("Encapsulated")) {
				Logger.Debug("Unexpected absence of Encapsulated header");
				throw new InvalidOperationException("Could not find Encapsulated header in ICAP response");
			}

			var encDict = ICAPUtils.ParseEncapsulatedHeader(icapHeaders["Encapsulated"]);

			response.IsViolation |= GetViolationStatusFromEncapsulatedHeader(settings, encDict);

			var adaptedBodyOffset = GetAdaptedBodyOffsetFromEncapsulatedHeader(settings, encDict);

			// Exactly offset bytes of HTTP headers are read before the chunked body. An offset of
			// 0, as in res-body=0, means no headers precede the body, and
			// ResponseHTTPHeadersStream stays null.
			if (adaptedBodyOffset > 0) {
				response.ResponseHTTPHeadersStream = new MemoryStream(stream.ReadBytes(adaptedBodyOffset));

				if (encDict.ContainsKey("res-hdr") || encDict.ContainsKey("req-hdr")) {
					string httpHeaderText = new StreamReader(response.ResponseHTTPHeadersStream).ReadToEnd();
					// Rewinds so the caller reads the headers from the start after the scan has
					// consumed them.
					response.ResponseHTTPHeadersStream.Seek(0, SeekOrigin.Begin);

					response.IsViolation |= FindViolationInHTTPHeaders(settings, httpHeaderText);
				}
			}

			response.ResponseBodyStream = new MemoryStream();
			// Null passes no limit to ReadChunkedBody; the limit applies only when
			// UseResponseBodySizeLimit is on.
			var maxSizeToRead = default(long?);
			if (settings.UseResponseBodySizeLimit) {
				maxSizeToRead = settings.ResponseBodySizeLimit;
			}
			ICAPUtils.ReadChunkedBody(stream, new WriteStreamDefault(response.ResponseBodyStream), maxSizeToRead);
			response.ResponseBodyStream.Seek(0, SeekOrigin.Begin);

			// The body is decoded as text only when body violations are configured; it is rewound
			// afterwards so the caller reads it from the start.
			if (!String.IsNullOrEmpty(settings.ICAPResponseBodyViolations)) {
				string httpBodyText = new StreamReader(response.ResponseBodyStream).ReadToEnd();
				response.ResponseBodyStream.Seek(0, SeekOrigin.Begin);

				response.IsViolation |= FindViolationInHTTPBody(settings, httpBodyText);
			}
			return response;
		}

		/// <summary>
		/// Every status other than 200 or 204 ends here and is marked a violation; only the ICAP
		/// headers are read.
		/// </summary>
		private static IICAPResponse HandleICAPError(String responseLine, ReadStream stream) {
			Logger.Debug("Handling ICAP Error Response");

			ICAPResponse response = new ICAPResponse();
			String icapHeaderText = ICAPUtils.ReadRawICAPResponseHeaders(stream);
			var icapHeaders = ICAPUtils.ParseICAPResponseHeaders(icapHeaderText);

			response.ICAPResponseHeadersRaw = icapHeaderText;
			response.ICAPResponseHeaders = icapHeaders as IDictionary;

			response.ICAPResponseLine = responseLine;
			response.IsViolation = true;

			response.ResponseHTTPHeadersStream = null;
			response.ResponseBodyStream = null;

			return response;
		}


		private static void SendICAPHeaders(WriteStream writeStream, byte[] headers) {
			Logger.Debug("Sending ICAP headers");

			writeStream.Write(headers, 0, headers.Length);

			Logger.DebugFormat("Sent {0} bytes", headers.Length);
		}

		private static void SendHTTPHeaders(WriteStream writeStream, byte[] headers) {
			Logger.Debug("Sending HTTP headers");

			writeStream.Write(headers, 0, headers.Length);

			Logger.DebugFormat("Sent {0} bytes", headers.Length);
		}


		/// <summary>
		/// Runs one ICAP exchange over socket. The stream must be at position 0 because
		/// fileStream.Length, not the remaining byte count, is used as the payload size in the HTTP
		/// headers.
		/// </summary>
		private IICAPResponse ICAPMethodImpl(Stream fileStream, IICAPSettings settings, IStreamPair socket) {
			if(fileStream == null) {
				throw new ArgumentNullException("fileStream should not be null");
			}
			if (fileStream.Position != 0) {
				throw new InvalidOperationException("Unexpected stream position, expected: 0, observed: " + fileStream.Position);
			}
			if(settings == null) {
				throw new ArgumentNullException("settings should not be null");
			}

			Logger.Debug("ICAP Method: " + settings.Method);

			// A value of 0 means no cap. The cap wraps the raw file before the multipart wrapper,
			// so the limit counts file bytes and not the boundary framing added afterwards.
			if(settings.MaximumScanSizeInBytes > 0) {
				fileStream = new LimitedLengthStream(fileStream, settings.MaximumScanSizeInBytes);
			}

			if(settings.UsePost) {
				Logger.Debug("Using HTTP POST");
				fileStream = new MultiPartStream(fileStream, boundary, settings.FileName);
			}

			// Length is read from the outermost wrapper, so for POST it includes the multipart
			// framing.
			EncapsulatedEntity encEntity = MakeFakeHTTPHeader(settings, fileStream.Length);

			byte[] icapReqHeaders = MakeICAPHeader(settings, encEntity);
			// The ICAP headers must precede the HTTP headers because the Encapsulated offsets
			// count from the first byte after the ICAP header block.
			SendICAPHeaders(socket.WriteStream, icapReqHeaders);

			string httpReqHeadersAscii = String.Empty;
			// Sent as one block in reqHeader-then-resHeader order, the order the Encapsulated
			// offsets assume; an empty part adds nothing.
			if (encEntity.reqHeader.Length > 0) {
				httpReqHeadersAscii += Encoding.ASCII.GetString(encEntity.reqHeader);
			}
			if (encEntity.resHeader.Length > 0) {
				httpReqHeadersAscii += Encoding.ASCII.GetString(encEntity.resHeader);
			}
			byte[] httpReqHeaders = Encoding.ASCII.GetBytes(httpReqHeadersAscii);
			SendHTTPHeaders(socket.WriteStream, httpReqHeaders);


			Logger.Debug("Sending HTTP body");
			

			string icapResponseLine;
			// With preview, the first PreviewSizeInBytes bytes go out first and the server's
			// answer decides the rest: 100 asks for the remainder, while a 204 or 200 ends the
			// exchange without it.
			if(settings.Preview) {
				Logger.Debug("Using Preview, waiting for '100 continue'...");
				ICAPUtils.SendPreviewChunk(fileStream, socket.WriteStream, settings.PreviewSizeInBytes, ICAPClient.maxChunkSize);

				icapResponseLine = ICAPUtils.ReadICAPResponseLine(socket.ReadStream);
				Logger.Debug("ICAP Response line: " + icapResponseLine);
				string responseCode = ICAPUtils.ParseICAPResponseCode(icapResponseLine);

				if(responseCode == "100") {
					// A 100 after the whole file fit into the preview leaves nothing to send, so
					// it is treated as a protocol error.
					if(fileStream.Length == fileStream.Position) {
						throw new InvalidOperationException("Unexpected empty payload for remainder chunk");
					}

					// The 100 response's header block must be consumed so that the next read
					// starts at the final response line.
					ICAPUtils.ReadRawICAPResponseHeaders(socket.ReadStream);

					Logger.Debug("Got [100 Continue], sending remaining data");
					ICAPUtils.SendStreamChunked(fileStream, socket, ICAPClient.maxChunkSize);

					icapResponseLine = ICAPUtils.ReadICAPResponseLine(socket.ReadStream);
					Logger.Debug("ICAP Response line: " + icapResponseLine);
				}
			} else {
				ICAPUtils.SendStreamChunked(fileStream, socket, ICAPClient.maxChunkSize);

				icapResponseLine = ICAPUtils.ReadICAPResponseLine(socket.ReadStream);
				Logger.Debug("ICAP Response line: " + icapResponseLine);
			}

			string icapResponseCode = ICAPUtils.ParseICAPResponseCode(icapResponseLine);

			// A 204 is accepted only if the request offered it with Allow: 204 or used preview,
			// since ICAP permits a 204 in reply to a preview; otherwise it throws below.
			if (settings.Allow204 || settings.Preview) {
				if(icapResponseCode == "204") {
					return HandleICAP204(icapResponseLine, socket.ReadStream);
				}
			}

			if(icapResponseCode == "204") {
				Logger.Debug("Unexpected 204 code");
				throw new InvalidOperationException("Unexpected 204 response from server");
			}

			if(icapResponseCode == "200") {
				return HandleICAP200(icapResponseLine, socket.ReadStream, settings);
			}

			return HandleICAPError(icapResponseLine, socket.ReadStream);
		}
	}
}

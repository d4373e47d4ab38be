/*
 * Holds the options for one ICAP scan, with defaults set in the constructor and range checks on
 * the numeric setters that throw ArgumentOutOfRangeException. The client reads these values to
 * build the request line and the ICAP and HTTP headers, to choose preview and POST handling, and
 * to match violation text.
 */
using System;
using System.Security;

using TELSALIA.ICAP.Client;

namespace TELSALIA.ICAP.Client.Impl {
	class ICAPSettings : IICAPSettings {
		private Int32 port;
		private Int64 maximumScanSizeInBytes;
		private Int32 previewSizeInBytes;
		private Int32 connectionTimeoutInMs;
		private Int64 responseBodySizeLimit;

		public ICAPSettings() {
			Server = "icap.example.com";
			Port = 1344;
			Method = ICAPClient.REQMOD;
			Path = "/";
			Query = string.Empty;

			// A value of 0 leaves the scanned stream unwrapped, so the whole file is sent.
			MaximumScanSizeInBytes = 0;

			Allow204 = true;

			Preview = true;
			// With Preview on, 0 sends a Preview: 0 header.
			PreviewSizeInBytes = 0;

			UsePost = false;

			// Each violations string is a ';'-separated list of case-insensitive substrings; an
			// empty string turns that check off.
			ICAPStatusLineViolations = String.Empty;
			ICAPResponseHeadersViolations = string.Empty;
			ICAPResponseBodyViolations = string.Empty;

			AuthenticateClient = true;
			AuthenticationClientHeader = "X-Authenticated-User";
			AuthenticationUsername = @"Local://user.name";
			EncodeAuthentication = true;

			// Applied as both the read and the write timeout on the connected network stream.
			ConnectionTimeoutInMs = 5000;

			HTTPServer = "http.example.com";
			HTTPUser = "user";
			HTTPPassword = "password";

			FileName = "file.txt";

			// The 65536-byte limit reaches body reading only while UseResponseBodySizeLimit is
			// true.
			UseResponseBodySizeLimit = false;
			ResponseBodySizeLimit = 64 * 1024;
		}

		public string Server { get; set; }

		public Int32 Port {
			get { return port; }
			set {
				// Accepts 0 through 65535 inclusive.
				if(value < 0 || value > 65535) {
					throw new ArgumentOutOfRangeException();
				}
				port = value;
			}
		}

		/// <summary>
		/// Only REQMOD or RESPMOD, compared case-sensitively, work; any other value is stored but
		/// makes the client throw when it builds headers.
		/// </summary>
		public string Method { get; set; }

		public string Path { get; set; }

		public string Query { get; set; }

		public Int64 MaximumScanSizeInBytes {
			get { return maximumScanSizeInBytes; }
			set {
				if(value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				maximumScanSizeInBytes = value;
			}
		}

		public bool Allow204 { get; set; }

		public bool Preview { get; set; }

		public Int32 PreviewSizeInBytes {
			get { return previewSizeInBytes; }
			set {
				if(value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				previewSizeInBytes = value;
			}
		}

		public bool UsePost { get; set; }

		public string ICAPStatusLineViolations { get; set; }
		public string ICAPResponseHeadersViolations { get; set; }
		public string ICAPResponseBodyViolations { get; set; }

		public bool AuthenticateClient { get; set; }
		public string AuthenticationClientHeader { get; set; }
		public string AuthenticationUsername { get; set; }
		public bool EncodeAuthentication { get; set; }

		public string TempProcessingFolder { get; set; }

		public Int32 ConnectionTimeoutInMs {
			get { return connectionTimeoutInMs; }
			set {
				if(value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				connectionTimeoutInMs = value;
			}
		}

		public string HTTPServer { get; set; }

		public string HTTPUser { get; set; }

		public string HTTPPassword { get; set; }

		public string FileName { get; set; }

		public bool UseResponseBodySizeLimit { get; set; }

		public Int64 ResponseBodySizeLimit {
			get { return responseBodySizeLimit; }
			set {
				if (value < 0) {
					throw new ArgumentOutOfRangeException();
				}
				responseBodySizeLimit = value;
			}
		}
	}
}

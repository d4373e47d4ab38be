/*
 * Holds the result of one ICAP exchange as settable properties filled by the client's handlers.
 * IsViolation starts true, so a response whose handler never clears it counts as a violation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using TELSALIA.ICAP.Client;

namespace TELSALIA.ICAP.Client.Impl {
	class ICAPResponse : IICAPResponse {
		public ICAPResponse() {
			IsViolation = true;
			ICAPResponseLine = string.Empty;
			ResponseBodyStream = null;
			ICAPResponseHeaders = null;
			ICAPResponseHeadersRaw = string.Empty;
			ResponseHTTPHeadersStream = null;
		}


		public bool IsViolation { get; set; }

		public string ICAPResponseLine { get; set; }
		public string ISTag {
			get {
				// Strips surrounding double quotes, so "abc" becomes abc; ICAPResponseHeaders must
				// be set and must hold an ISTag string.
				return ((string)ICAPResponseHeaders["ISTag"]).Trim(new[] { '"' });
			}
		}

		public Stream ResponseBodyStream { get; set; }
		
		public IDictionary ICAPResponseHeaders { get; set; }

		public string ICAPResponseHeadersRaw { get; set; }

		public Stream ResponseHTTPHeadersStream { get; set; }
	}
}

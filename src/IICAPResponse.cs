/*
 * COM-visible read-only view of an ICAP reply: its status line, its headers as a dictionary and as
 * raw text, streams for the HTTP headers and body, and ISTag.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TELSALIA.ICAP.Client
{
    [ComVisible(true)]
    public interface IICAPResponse
    {
        bool IsViolation { get; }
        string ICAPResponseLine { get; }
        System.Collections.IDictionary ICAPResponseHeaders { get; }
        string ICAPResponseHeadersRaw { get; }
        System.IO.Stream ResponseHTTPHeadersStream { get; }

        System.IO.Stream ResponseBodyStream { get; }
        string ISTag { get; }
    }
}

/*
 * COM-visible set of read/write options for an ICAP check, covering the target address and request
 * parts, scan size, preview and 204 options, violation strings, client authentication, local
 * folder, timeout and HTTP settings.
 */
using System.Runtime.InteropServices;

namespace TELSALIA.ICAP.Client
{
    [ComVisible(true)]
    public interface IICAPSettings
    {
        string Server { get; set; }
        int Port { get; set; }
        string Method { get; set; }
        string Path { get; set; }
        string Query { get; set; }

        /// <summary>
        /// Held as a long, so the limit can exceed the int range used for the preview size.
        /// </summary>
        long MaximumScanSizeInBytes { get; set; }

        bool Allow204 { get; set; }
        bool Preview { get; set; }
        int PreviewSizeInBytes { get; set; }
        bool UsePost { get; set; }

        /// <summary>
        /// There is one violation setting for each part of the reply: the status line, the headers
        /// and the body.
        /// </summary>
        string ICAPStatusLineViolations { get; set; }
        string ICAPResponseHeadersViolations { get; set; }
        string ICAPResponseBodyViolations { get; set; }

        bool AuthenticateClient { get; set; }
        string AuthenticationClientHeader { get; set; }
        string AuthenticationUsername { get; set; }
        bool EncodeAuthentication { get; set; }

        string TempProcessingFolder { get; set; }
        int ConnectionTimeoutInMs { get; set; }
        string HTTPServer { get; set; }
        string HTTPUser { get; set; }
        string HTTPPassword { get; set; }
        string FileName { get; set; }

        /// <summary>
        /// This flag is paired with the ResponseBodySizeLimit value below.
        /// </summary>
        bool UseResponseBodySizeLimit { get; set; }
        long ResponseBodySizeLimit { get; set; }
    }
}

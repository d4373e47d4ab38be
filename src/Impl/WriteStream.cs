namespace TELSALIA.ICAP.Client.Impl {
    /// <summary>
    /// Stream that the request to the ICAP server is written to.
    /// </summary>
    internal abstract class WriteStream : StreamDecorator {
    }
}

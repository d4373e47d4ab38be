namespace TELSALIA.ICAP.Client.Impl {
    /// <summary>
    /// Content type from the file name's extension, through the MimeTypes package.
    /// </summary>
    internal static class MimeType {
        public static string GetMimeType(string fileName) {
            return MimeTypes.GetMimeType(fileName);
        }
    }
}

/*
 * COM-visible contract for running an ICAP check on content given as a file path, a stream or a
 * byte array, each with its own settings object.
 */
using System.IO;

using TELSALIA.ICAP.Client.Impl;
using System.Runtime.InteropServices;

namespace TELSALIA.ICAP.Client
{
    [ComVisible(true)]
    public interface IICAPClient
    {
        IICAPResponse CheckFile(string filePath, IICAPSettings settings);
        IICAPResponse CheckFile(Stream fileStream, IICAPSettings settings);
        IICAPResponse CheckFile(byte[] fileContents, IICAPSettings settings);
    }
}

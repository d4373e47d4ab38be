/*
 * Disposable pairing of one read stream and one write stream.
 */
using System;

namespace TELSALIA.ICAP.Client.Impl
{
    interface IStreamPair : IDisposable
    {
        ReadStream ReadStream { get; }
        WriteStream WriteStream { get; }
    }
}

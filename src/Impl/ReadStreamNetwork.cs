/*
 * Reads lines and bytes from a socket's NetworkStream by passing every call to a ReadStreamImpl
 * created with a 4096 argument, and gives it the socket stream on each call.
 */
using System.Net.Sockets;

namespace TELSALIA.ICAP.Client.Impl
{
    internal class ReadStreamNetwork : ReadStream
    {
        private NetworkStream networkStream;
        private readonly ReadStreamImpl readStreamImpl;

        public ReadStreamNetwork(NetworkStream networkStream)
        {
            this.networkStream = networkStream;
            readStreamImpl = new ReadStreamImpl(4096);
        }

        /// <summary>
        /// Exposes the raw socket stream to the ReadStream base class.
        /// </summary>
        protected override System.IO.Stream BaseStream
        {
            get { return networkStream; }
        }

        public override bool DataAvailable
        {
            // Data counts as available if either the helper or the socket reports it, so checking
            // only the socket would miss whatever the helper holds.
            get { return readStreamImpl.DataAvailable  || networkStream.DataAvailable; }
        }

        public override string ReadLine()
        {
            return readStreamImpl.ReadLine(networkStream);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return readStreamImpl.Read(networkStream,buffer,offset,count);
        }
    }
}

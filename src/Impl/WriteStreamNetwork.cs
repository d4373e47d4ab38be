/*
 * Socket version of WriteStreamDefault: it holds a NetworkStream, returns it as BaseStream and
 * adds no behaviour of its own to WriteStream.
 */
using System.IO;
using System.Net.Sockets;

namespace TELSALIA.ICAP.Client.Impl {
    internal class WriteStreamNetwork : WriteStream {
        private readonly NetworkStream networkStream;

        public WriteStreamNetwork(NetworkStream networkStream)
        {
            this.networkStream = networkStream;
        }

        protected override Stream BaseStream
        {
            get { return networkStream; }
        }
    }
}

using System.Net.Sockets;

namespace TELSALIA.ICAP.Client.Impl {
    /// <summary>
    /// Reads and writes over one socket stream; disposing the pair closes it.
    /// </summary>
    internal class NetworkStreamPair : IStreamPair {
        private readonly NetworkStream networkStream;

        public NetworkStreamPair(NetworkStream networkStream) {
            this.networkStream = networkStream;
            ReadStream = new ReadStreamNetwork(networkStream);
            WriteStream = new WriteStreamNetwork(networkStream);
        }

        public ReadStream ReadStream { get; private set; }

        public WriteStream WriteStream { get; private set; }

        public void Dispose() {
            networkStream.Close();
        }
    }
}

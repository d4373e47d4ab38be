/*
 * Exposes to COM a factory that creates ICAP clients and settings objects; an internal overload
 * builds a client over a supplied stream pair instead of a socket.
 */
using System.Runtime.InteropServices;

namespace TELSALIA.ICAP.Client {
	[ComVisible(true)]
	public class Factory : IFactory {
		public IICAPClient CreateClient() {
			return new TELSALIA.ICAP.Client.Impl.ICAPClient();
		}

		[ComVisible(false)]
		internal IICAPClient CreateClient(TELSALIA.ICAP.Client.Impl.IStreamPair socketStreamPair) {
			return new TELSALIA.ICAP.Client.Impl.ICAPClient(socketStreamPair);
		}

		public IICAPSettings CreateSettings() {
			return new TELSALIA.ICAP.Client.Impl.ICAPSettings();
		}
	}
}

/*
 * Holds the HTTP header and body bytes to encapsulate; each part starts as an empty array, so an
 * unset part has Length 0.
 */
namespace TELSALIA.ICAP.Client.Impl {
	class EncapsulatedEntity {
		public byte[] reqHeader { get; set; }
		public byte[] reqBody { get; set; }
		public byte[] resHeader { get; set; }
		public byte[] resBody { get; set; }

		public EncapsulatedEntity() {
			reqHeader = new byte[0];
			reqBody = new byte[0];
			resHeader = new byte[0];
			resBody = new byte[0];
		}
	}
}

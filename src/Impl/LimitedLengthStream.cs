/*
 * Wraps a stream so reads stop at a fixed byte limit and Length reports at most that limit. The
 * wrapped stream must start at position 0, because the limit is measured against its absolute
 * position.
 */
using System;
using System.IO;

namespace TELSALIA.ICAP.Client.Impl {
    class LimitedLengthStream : StreamDecorator {
        private readonly Stream stream;
        private readonly long limit;

        public LimitedLengthStream(Stream stream, long limit) {
            if (stream.Position != 0) {
                throw new InvalidOperationException("Unexpected stream position, expected 0, observed: " + stream.Position);
            }
            this.stream = stream;
            this.limit = limit;
        }
        public override long Length {
            // Example: a 1000-byte stream with limit 300 reports Length 300.
            get { return Math.Min(base.Length, limit); }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            if (stream.Position >= Length) {
                return 0;
            }
            // Clamps the request to the bytes left before the limit: at position 250 with Length
            // 300, a 100-byte read asks for only 50.
            long remainder = Length - stream.Position;
            if (remainder < 0) {
                throw new InvalidOperationException("Unexpected stream state: Length < Position");                    
            }
            if (count > remainder) {
                count = (int) remainder;
            }
            return base.Read(buffer, offset, count);
        }

        protected override Stream BaseStream {
            get { return stream; }
        }
    }
}

/*
 * Wraps another stream so that bytes pass through a ByteTransformer in one direction only. In
 * Decrypt mode, reads return transformed bytes from the base stream; in Encrypt mode, writes
 * transform the bytes before passing them on. The mode is fixed at construction and decides
 * CanRead and CanWrite, while seeking, length and position are not supported.
 */
using System;
using System.IO;

namespace Reflector.NS032
{
    internal class TransformStream : Stream
    {
        private ByteTransformer transformer;
        private Stream baseStream;
        private TransformMode mode;

        public TransformStream(Stream stream, ByteTransformer transformer, TransformMode mode) {
            this.transformer = transformer;
            baseStream = stream;
            this.mode = mode;
        }

        /// <summary>
        /// Nothing is buffered in this wrapper, and this method does not call the base stream's
        /// Flush.
        /// </summary>
        public override void Flush() {
        }

        public override int Read(byte[] buffer, int offset, int count) {
            if (mode == TransformMode.Encrypt) {
                throw new NotSupportedException();
            }
            // Reads into a scratch array of count bytes, hands Decrypt only the num1 bytes
            // actually read, and copies that many into the caller's buffer at offset. A return of
            // 0 marks the end of the base stream, as with any Stream.
            byte[] buffer1 = new byte[count];
            int num1 = baseStream.Read(buffer1, 0, count);
            byte[] buffer2 = transformer.Decrypt(buffer1, num1);
            for (int num2 = 0; num2 < num1; num2++) {
                buffer[offset + num2] = buffer2[num2];
            }
            return num1;
        }


        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) {
            if (mode == TransformMode.Decrypt) {
                throw new NotSupportedException();
            }
            if (count != 0) {
                byte[] buffer1 = null;
                int num2;
                // With a non-zero offset, the slice is copied to a new array so the transformer
                // always sees the data starting at index 0. With offset 0, the caller's array is
                // passed directly, together with count.
                if (offset != 0) {
                    buffer1 = new byte[count];
                    for (num2 = 0; num2 < count; num2++) {
                        buffer1[num2] = buffer[offset + num2];
                    }
                }
                else {
                    buffer1 = buffer;
                }
                byte[] buffer2 = transformer.Encrypt(buffer1, count);
                // The whole Encrypt result is written, so the base stream may receive a different
                // number of bytes than count. An empty write (count 0) reaches neither the
                // transformer nor the base stream.
                baseStream.Write(buffer2, 0, buffer2.Length);
            }
        }

        public override bool CanRead {
            get { return mode == TransformMode.Decrypt; }
        }


        public override bool CanSeek {
            get { return false; }
        }


        public override bool CanWrite {
            get { return mode == TransformMode.Encrypt; }
        }


        public override long Length {
            get { throw new NotSupportedException(); }
        }


        public override long Position {
            get {
                throw new NotSupportedException();
            }
            set {
                throw new NotSupportedException();
            }
        }
    }
}

/*
 * Frames text messages on a byte stream as a 4-byte big-endian length followed by that many UTF-8
 * bytes, and ReadMessage reads them back. The sync and async writers produce the same frames. The
 * reader returns null when the stream ends cleanly before a frame and throws when it ends inside
 * one.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tunny.Core.Ipc
{
    internal static class IpcCodec
    {
        public static void WriteMessage(Stream stream, string message)
        {
            // Example: "hi" encodes to 2 bytes, so the header is 00 00 00 02; the length counts
            // bytes, not characters.
            byte[] payload = Encoding.UTF8.GetBytes(message);
            byte[] length = new byte[4];
            length[0] = (byte)((payload.Length >> 24) & 0xFF);
            length[1] = (byte)((payload.Length >> 16) & 0xFF);
            length[2] = (byte)((payload.Length >> 8) & 0xFF);
            length[3] = (byte)(payload.Length & 0xFF);

            stream.Write(length, 0, length.Length);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        public static async Task WriteMessageAsync(
            Stream stream,
            string message,
            CancellationToken cancellationToken)
        {
            byte[] payload = Encoding.UTF8.GetBytes(message);
            byte[] length = new byte[4];
            length[0] = (byte)((payload.Length >> 24) & 0xFF);
            length[1] = (byte)((payload.Length >> 16) & 0xFF);
            length[2] = (byte)((payload.Length >> 8) & 0xFF);
            length[3] = (byte)(payload.Length & 0xFF);

            await WriteAsync(stream, length, cancellationToken)
                .ConfigureAwait(false);

            // Once the header went out the payload must follow, so cancellation no longer applies.
            await WriteAsync(stream, payload, CancellationToken.None)
                .ConfigureAwait(false);

            // Pipe streams return without a flush; any other stream is flushed with no
            // cancellation, matching the payload write.
            if (stream is PipeStream)
            {
                return;
            }

            await stream.FlushAsync(CancellationToken.None)
                .ConfigureAwait(false);
        }

        private static async Task WriteAsync(
            Stream stream,
            byte[] buffer,
            CancellationToken cancellationToken)
        {
            await stream.WriteAsync(buffer, cancellationToken)
                .ConfigureAwait(false);
        }

        public static string ReadMessage(Stream stream)
        {
            byte[] header = ReadExactly(stream, 4);
            if (header == null)
                return null;

            // A first byte of 0x80 or higher sets the sign bit and gives a negative length, which
            // is rejected below.
            int length = (header[0] << 24) | (header[1] << 16) |
                         (header[2] << 8) | header[3];
            if (length < 0)
                throw new IOException("Invalid IPC message length.");

            // A zero length skips the read loop and gives an empty string; a stream that ends
            // right after the header is reported as mid-message.
            byte[] payload = ReadExactly(stream, length);
            if (payload == null)
                throw new EndOfStreamException(
                    "IPC stream ended mid-message.");

            return Encoding.UTF8.GetString(payload);
        }

        /// <summary>
        /// Loops because Read can return fewer bytes than asked for. Returns null only when nothing
        /// at all was read; a partial read followed by end of stream throws.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    if (offset == 0)
                        return null;
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }
    }
}

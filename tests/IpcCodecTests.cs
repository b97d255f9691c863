/*
 * Checks IpcCodec's frame format: a four-byte big-endian length followed by the text's bytes, read
 * back frame by frame until a clean end gives null. It also checks that cut-off frames and
 * negative lengths are rejected, and that cancelling once the write has begun still leaves a whole
 * frame.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Tunny.Core.Ipc;
using Xunit;

namespace Core.Tests
{
    public class IpcCodecTests
    {
        [Fact]
        public async Task BothWritersFrameWithBigEndianLength_AndReadBackUntilCleanEnd()
        {
            var stream = new MemoryStream();
            IpcCodec.WriteMessage(stream, "hi");
            await IpcCodec.WriteMessageAsync(stream, "hi", CancellationToken.None);

            // Each "hi" frame is 0,0,0,2 for its length of 2, followed by 0x68 0x69.
            Assert.Equal(
                new byte[] { 0, 0, 0, 2, 0x68, 0x69, 0, 0, 0, 2, 0x68, 0x69 },
                stream.ToArray());
            stream.Position = 0;
            Assert.Equal("hi", IpcCodec.ReadMessage(stream));
            Assert.Equal("hi", IpcCodec.ReadMessage(stream));
            Assert.Null(IpcCodec.ReadMessage(stream));
        }

        [Fact]
        public async Task WriteMessageAsync_CancelledAfterHeader_StillWritesWholeFrame()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                var stream = new CancelOnWriteStream(cancellation);

                // The token is cancelled after the first write completes, yet the call finishes
                // without throwing and the frame reads back whole.
                await IpcCodec.WriteMessageAsync(stream, "hi", cancellation.Token);

                stream.Position = 0;
                Assert.Equal("hi", IpcCodec.ReadMessage(stream));
            }
        }

        private sealed class CancelOnWriteStream : MemoryStream
        {
            private readonly CancellationTokenSource _cancellation;

            public CancelOnWriteStream(CancellationTokenSource cancellation)
            {
                _cancellation = cancellation;
            }

            public override async ValueTask WriteAsync(
                ReadOnlyMemory<byte> buffer,
                CancellationToken cancellationToken)
            {
                await base.WriteAsync(buffer, cancellationToken);
                _cancellation.Cancel();
            }
        }

        [Fact]
        public void ReadMessage_RejectsStreamEndingInsideFrame_AndNegativeLength()
        {
            // The header claims 5 bytes, but only 1 follows.
            Assert.Throws<EndOfStreamException>(() =>
                IpcCodec.ReadMessage(new MemoryStream(new byte[] { 0, 0, 0, 5, 0x68 })));
            // The stream ends inside the four header bytes.
            Assert.Throws<EndOfStreamException>(() =>
                IpcCodec.ReadMessage(new MemoryStream(new byte[] { 0, 0 })));
            // 0x80 in the top byte makes the big-endian length negative.
            Assert.Throws<IOException>(() =>
                IpcCodec.ReadMessage(new MemoryStream(new byte[] { 0x80, 0, 0, 0 })));
        }
    }
}

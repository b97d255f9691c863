/*
 * Tests DuplexRpcChannel over a named-pipe pair connected fresh for each test, with a channel on
 * each end. The tests check calls in both directions, a nested callback, handler errors, timeouts,
 * caller cancellation, Abort and the peer closing. The "hang" method keeps a call pending on the
 * far end until the test releases it, so that the abort and close paths can be seen mid-call.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Tunny.Core.Ipc;
using Xunit;

namespace Core.Tests
{
    public class DuplexRpcChannelTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly NamedPipeServerStream _serverPipe;
        private readonly NamedPipeClientStream _clientPipe;
        /// <summary>
        /// Set once a "hang" handler is running, so a test knows the call really is pending on the
        /// far end.
        /// </summary>
        private readonly ManualResetEventSlim _hanging = new ManualResetEventSlim();
        /// <summary>
        /// Unblocks "hang" handlers; Dispose sets it so that their pool threads don't stay blocked.
        /// </summary>
        private readonly ManualResetEventSlim _release = new ManualResetEventSlim();

        public DuplexRpcChannelTests()
        {
            // A GUID keeps concurrently running tests off each other's pipes.
            string pipeName = "core-tests-" + Guid.NewGuid().ToString("N");
            _serverPipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            _clientPipe = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // Accepting asynchronously lets this same thread call Connect, and both must finish
            // before a test runs.
            Task connect = _serverPipe.WaitForConnectionAsync();
            _clientPipe.Connect(10000);
            connect.GetAwaiter().GetResult();
        }

        /// <summary>
        /// "add" answers its payload plus one, "hang" waits for the test, anything else throws.
        /// </summary>
        private RpcResponse Answer(RpcRequest request)
        {
            if (request.Method == "add")
                return RpcResponse.Success(request.Payload.GetInt32() + 1);
            if (request.Method == "hang")
            {
                _hanging.Set();
                _release.Wait();
            }
            // Reached by unknown methods and by "hang" once it is released, so a released hang
            // still answers with a failure.
            throw new InvalidOperationException("no method " + request.Method);
        }

        private DuplexRpcChannel Peer(Stream stream)
        {
            return new DuplexRpcChannel(stream, Answer, exception => { });
        }

        [Fact]
        public async Task BothEndsCall_HandlersMayCallBack_AndFailuresReachTheCaller()
        {
            // Declared first so the handler lambda can capture server. The lambda runs only when
            // requests arrive, which is after the assignment.
            DuplexRpcChannel server = null;
            // Trace: the client calls "callback", and the server handler calls "add" with 40 back
            // on the client. The client's Answer returns 41, and the handler adds 1 for 42. The
            // nested wait blocks only a pool thread, because requests are answered off the reader.
            server = new DuplexRpcChannel(
                _serverPipe,
                request => request.Method == "callback"
                    ? RpcResponse.Success(server.InvokeAsync<int, int>(
                        "add", 40, Timeout, CancellationToken.None).GetAwaiter().GetResult() + 1)
                    : Answer(request),
                exception => { });
            DuplexRpcChannel client = Peer(_clientPipe);

            Assert.Equal(42, await client.InvokeAsync<object, int>(
                "callback", null, Timeout, CancellationToken.None));
            Assert.Equal(8, await server.InvokeAsync<int, int>(
                "add", 7, Timeout, CancellationToken.None));
            IpcException error = await Assert.ThrowsAsync<IpcException>(() =>
                client.InvokeAsync<object, int>("nosuch", null, Timeout, CancellationToken.None));
            // The handler's exception message reaches the caller unchanged.
            Assert.Equal("no method nosuch", error.Message);
        }

        [Fact]
        public async Task UnansweredCall_TimesOut_OrEndsWithItsToken()
        {
            Peer(_serverPipe);
            DuplexRpcChannel client = Peer(_clientPipe);

            // A 100 ms timeout with an uncancellable token gives TimeoutException.
            await Assert.ThrowsAsync<TimeoutException>(() => client.InvokeAsync<object, int>(
                "hang", null, TimeSpan.FromMilliseconds(100), CancellationToken.None));
            using (var cancellation = new CancellationTokenSource(100))
            {
                // Here the token fires before the 10 s timeout, so its OperationCanceledException
                // passes through; ThrowsAny also accepts a TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    client.InvokeAsync<object, int>("hang", null, Timeout, cancellation.Token));
            }
        }

        [Fact]
        public async Task Abort_FailsPendingAndLaterCalls_AndReportsNoFault()
        {
            Peer(_serverPipe);
            var faulted = new ManualResetEventSlim();
            var client = new DuplexRpcChannel(_clientPipe, Answer, exception => faulted.Set());
            Task<int> pending = client.InvokeAsync<object, int>(
                "hang", null, Timeout, CancellationToken.None);
            var reason = new IpcException("stopped");
            Assert.True(_hanging.Wait(Timeout));

            client.Abort(reason);
            // Ignored, because the first reason stays.
            client.Abort(new IpcException("again"));
            // Ending the stream makes the client's reader close as well, which must not reach the
            // fault callback because Abort closed first.
            _serverPipe.Dispose();

            Assert.Same(reason, await Assert.ThrowsAsync<IpcException>(() => pending));
            Assert.Same(reason, await Assert.ThrowsAsync<IpcException>(() =>
                client.InvokeAsync<object, int>("add", 1, Timeout, CancellationToken.None)));
            // Gives the reader 300 ms to report a fault it must not report.
            Assert.False(faulted.Wait(300));
        }

        [Fact]
        public async Task PeerClosing_FailsPendingCalls_AndReportsFaultOnce()
        {
            Peer(_serverPipe);
            int faults = 0;
            var faulted = new ManualResetEventSlim();
            var client = new DuplexRpcChannel(_clientPipe, Answer, exception =>
            {
                Interlocked.Increment(ref faults);
                faulted.Set();
            });
            Task<int> pending = client.InvokeAsync<object, int>(
                "hang", null, Timeout, CancellationToken.None);
            Assert.True(_hanging.Wait(Timeout));

            // The client's reader sees the stream end and closes the channel with an IpcException
            // that wraps the cause.
            _serverPipe.Dispose();

            await Assert.ThrowsAsync<IpcException>(() => pending);
            await Assert.ThrowsAsync<IpcException>(() =>
                client.InvokeAsync<object, int>("add", 1, Timeout, CancellationToken.None));
            Assert.True(faulted.Wait(Timeout));
            // Only the first Close reports, so there is exactly one fault.
            Assert.Equal(1, faults);
        }

        public void Dispose()
        {
            // Released before the pipes close, so that handlers still blocked in "hang" can
            // finish.
            _release.Set();
            _serverPipe.Dispose();
            _clientPipe.Dispose();
        }
    }
}

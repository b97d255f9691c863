/*
 * Tests NamedPipeRpcServer and NamedPipeRpcClient over a real pipe. One client makes echo calls,
 * gets a handler error as an IpcException and a reply without payload as null, and keeps working
 * afterwards. A raw client then sends malformed JSON, and cancelling the token stops the server. A
 * client used before Connect throws.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Tunny.Core.Ipc;
using Xunit;

namespace Core.Tests
{
    public class NamedPipeRpcTests
    {
        private static RpcResponse Dispatch(RpcRequest request)
        {
            switch (request.Method)
            {
                case "echo":
                    return RpcResponse.Success(request.Payload.GetString());
                case "none":
                    // Ok with no payload, which the client returns as null.
                    return new RpcResponse { Ok = true };
                default:
                    throw new InvalidOperationException("no method " + request.Method);
            }
        }

        [Fact]
        public async Task Server_AnswersEachClient_KeepsConnectionOnErrors_AndStopsWhenCancelled()
        {
            string pipeName = "core-tests-" + Guid.NewGuid().ToString("N");
            using (var cancellation = new CancellationTokenSource())
            {
                Task server = Task.Run(() =>
                    new NamedPipeRpcServer(pipeName, Dispatch).Run(cancellation.Token));

                using (var client = new NamedPipeRpcClient(pipeName))
                {
                    client.Connect(10000);
                    Assert.Equal("x", client.Invoke<string, string>("echo", "x"));
                    IpcException error = Assert.Throws<IpcException>(() =>
                        client.Invoke<string, string>("nosuch", "x"));
                    Assert.Equal("no method nosuch", error.Message);
                    Assert.Null(client.Invoke<string, string>("none", "x"));
                    // The connection survives the earlier failure.
                    Assert.Equal("y", client.Invoke<string, string>("echo", "y"));
                }

                // The next client gets a new pipe instance; malformed JSON is answered as a failure.
                RpcResponse response = SendRaw(pipeName, "{not json");
                Assert.False(response.Ok);
                Assert.NotNull(response.Error);

                cancellation.Cancel();
                // Fails with a TimeoutException if Run hasn't returned within 10 s of the cancel.
                await server.WaitAsync(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// On Linux a client that connects before the server has replaced the instance the last
        /// client left is reset, so this tries again.
        /// </summary>
        private static RpcResponse SendRaw(string pipeName, string message)
        {
            // Up to 49 IOExceptions are retried 20 ms apart, about one second in total. On the
            // 50th attempt the filter fails and the exception propagates.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                    {
                        pipe.Connect(10000);
                        IpcCodec.WriteMessage(pipe, message);
                        // The reply is parsed with default serializer options, not
                        // IpcJson.Options.
                        return JsonSerializer.Deserialize<RpcResponse>(IpcCodec.ReadMessage(pipe));
                    }
                }
                catch (IOException) when (attempt < 50)
                {
                    Thread.Sleep(20);
                }
            }
        }

        [Fact]
        public void Invoke_BeforeConnect_Throws()
        {
            using (var client = new NamedPipeRpcClient("core-tests-unused"))
            {
                Assert.Throws<IpcException>(() => client.Invoke<string, string>("echo", "x"));
            }
        }
    }
}

/*
 * Serves the request-response pipe one client at a time. Each pass of the loop creates a
 * single-instance server pipe, waits for a connection and answers framed JSON requests in order
 * until the client leaves. Requests go to the dispatch delegate, and any exception from parsing or
 * dispatch is sent back as a Fail response instead of ending the connection.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;

namespace Tunny.Core.Ipc
{
    public sealed class NamedPipeRpcServer
    {
        private readonly string _pipeName;
        private readonly Func<RpcRequest, RpcResponse> _dispatch;

        public NamedPipeRpcServer(string pipeName, Func<RpcRequest, RpcResponse> dispatch)
        {
            _pipeName = pipeName;
            _dispatch = dispatch;
        }

        public void Run(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                using (var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.None))
                {
                    try
                    {
                        // Cancelling the token aborts this wait with OperationCanceledException,
                        // which ends Run.
                        server.WaitForConnectionAsync(cancellationToken).GetAwaiter().GetResult();
                        ServeConnection(server, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (IOException)
                    {
                        // No live client; create a fresh pipe instance and keep listening.
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// A client that drops mid-frame causes an EndOfStreamException, which is an IOException,
        /// so Run goes back to a new pipe instance.
        /// </summary>
        private void ServeConnection(NamedPipeServerStream server, CancellationToken cancellationToken)
        {
            while (server.IsConnected && !cancellationToken.IsCancellationRequested)
            {
                string requestJson = IpcCodec.ReadMessage(server);
                if (requestJson == null)
                    break; // client disconnected

                RpcResponse response;
                try
                {
                    var request = JsonSerializer.Deserialize<RpcRequest>(requestJson, IpcJson.Options);
                    response = _dispatch(request);
                }
                catch (Exception exception)
                {
                    // Only the message text reaches the client, where NamedPipeRpcClient turns it
                    // into an IpcException.
                    response = RpcResponse.Fail(exception.Message);
                }

                IpcCodec.WriteMessage(server, JsonSerializer.Serialize(response, IpcJson.Options));
            }
        }
    }
}

/*
 * Synchronous client for the request-response pipe. Connect opens the local pipe, and each Invoke
 * writes one framed JSON request and then blocks until it reads exactly one framed reply. Replies
 * are matched to requests by order alone, so calls on one instance must not overlap.
 */
using System;
using System.IO.Pipes;
using System.Text.Json;

namespace Tunny.Core.Ipc
{
    public sealed class NamedPipeRpcClient : IDisposable
    {
        private readonly string _pipeName;
        private NamedPipeClientStream _pipe;

        public NamedPipeRpcClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Connect(int timeoutMilliseconds)
        {
            _pipe = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.None);
            // Throws TimeoutException if the server does not accept within the timeout.
            _pipe.Connect(timeoutMilliseconds);
        }

        public TResponse Invoke<TRequest, TResponse>(string method, TRequest payload)
        {
            if (_pipe == null || !_pipe.IsConnected)
                throw new IpcException("Worker pipe is not connected.");

            var request = new RpcRequest
            {
                Method = method,
                Payload = JsonSerializer.SerializeToElement(payload, IpcJson.Options),
            };

            IpcCodec.WriteMessage(_pipe, JsonSerializer.Serialize(request, IpcJson.Options));

            string responseJson = IpcCodec.ReadMessage(_pipe);
            if (responseJson == null)
                throw new IpcException("Worker closed the connection without responding.");

            var response = JsonSerializer.Deserialize<RpcResponse>(responseJson, IpcJson.Options);
            if (response == null)
                throw new IpcException("Worker returned an empty response.");
            // A failure reply becomes an IpcException with the worker's error text, so worker-side
            // exceptions that the server turns into Fail replies reach the caller as IpcException.
            if (!response.Ok)
                throw new IpcException(response.Error ?? "Unknown worker error.");
            // A missing payload gives default(TResponse); a payload holding JSON null is
            // deserialized and gives null for reference types.
            if (response.Payload == null)
                return default;

            return JsonSerializer.Deserialize<TResponse>(response.Payload.Value, IpcJson.Options);
        }

        public void Dispose()
        {
            _pipe?.Dispose();
        }
    }
}

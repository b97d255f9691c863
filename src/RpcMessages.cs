/*
 * Request and response shapes sent as JSON over the pipes. Responses are built through Success,
 * which serializes the payload with the shared options, or Fail, which carries only an error text.
 */
using System.Text.Json;

namespace Tunny.Core.Ipc
{
    public sealed class RpcRequest
    {
        public string Method { get; set; }
        public JsonElement Payload { get; set; }
    }

    public sealed class RpcResponse
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public JsonElement? Payload { get; set; }

        public static RpcResponse Success<T>(T payload)
        {
            return new RpcResponse
            {
                Ok = true,
                Payload = JsonSerializer.SerializeToElement(payload, IpcJson.Options),
            };
        }

        public static RpcResponse Fail(string error)
        {
            return new RpcResponse { Ok = false, Error = error };
        }
    }

}

/*
 * Plain settable data shape: an id, two flags, method and error text, and an optional JSON
 * payload.
 */
using System.Text.Json;

namespace Tunny.Core.Ipc
{
    internal sealed class IpcEnvelope
    {
        public int Id { get; set; }
        public bool IsResponse { get; set; }
        public string Method { get; set; }
        public JsonElement? Payload { get; set; }
        public bool Ok { get; set; }
        public string Error { get; set; }
    }
}

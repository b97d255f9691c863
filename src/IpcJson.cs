/*
 * Shared serializer options for every request and response, letting NaN and Infinity travel as
 * named JSON literals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tunny.Core.Ipc
{
    public static class IpcJson
    {
        public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };
    }
}

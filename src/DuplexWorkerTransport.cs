using System.Diagnostics;
using System.IO.Pipes;

namespace Tunny.Core.Ipc
{
    /// <summary>
    /// A started worker process with the pipe connected to it.
    /// </summary>
    internal sealed class DuplexWorkerTransport
    {
        public DuplexWorkerTransport(Process process, NamedPipeClientStream pipe)
        {
            Process = process;
            Pipe = pipe;
        }

        public Process Process { get; }
        public NamedPipeClientStream Pipe { get; }
    }
}

using System;

namespace Tunny.Core.Ipc
{
    /// <summary>
    /// Raised when the worker cannot be started or stops responding, exits or loses its channel.
    /// </summary>
    public class WorkerUnavailableException : IpcException
    {
        public WorkerUnavailableException(string message) : base(message)
        {
        }

        public WorkerUnavailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

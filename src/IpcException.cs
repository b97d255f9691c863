/*
 * Exception type the IPC classes raise for disconnects, failed worker replies, unsuccessful
 * heartbeats and disposal; it adds nothing to Exception.
 */
using System;

namespace Tunny.Core.Ipc
{
    public class IpcException : Exception
    {
        public IpcException()
        {
        }

        public IpcException(string message) : base(message)
        {
        }

        public IpcException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

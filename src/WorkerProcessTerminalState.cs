/*
 * Names the states a duplex worker host's TerminalState can read.
 */
namespace Tunny.Core.Ipc
{
    public enum WorkerProcessTerminalState
    {
        Running,
        Completed,
        StoppedByUser,
        WorkerUnavailable,
        Disposed,
    }
}

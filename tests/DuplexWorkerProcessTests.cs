/*
 * Tests DuplexWorkerProcess against a real child process. The class runs in the "Worker"
 * collection, so xUnit doesn't run it alongside other classes of that collection. Launch starts
 * the process, keeps a handle the test can kill or wait on, and connects the pipe. The tests cover
 * normal completion, an external kill, a silent worker caught by the heartbeat, user stops before,
 * during and after Start, and disposal.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Tunny.Core.Ipc;
using Xunit;

namespace Core.Tests
{
    [Collection("Worker")]
    public class DuplexWorkerProcessTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Set by Launch; tests that never launch leave it null.
        /// </summary>
        private Process _launched;

        public DuplexWorkerProcessTests()
        {
            WorkerCollection.UseStandIn();
        }

        private static RpcResponse Handler(RpcRequest request)
        {
            return RpcResponse.Fail("unexpected");
        }

        /// <summary>
        /// Launches the stand-in as the default transport does, keeping a handle on its process.
        /// </summary>
        private DuplexWorkerTransport Launch()
        {
            Process process = WorkerProcessLauncher.Start("--duplex", out string pipeName);
            // A separate Process object for the same Id, so the test can Kill or WaitForExit
            // without touching the object the host holds.
            _launched = Process.GetProcessById(process.Id);
            return DuplexWorkerProcess.ConnectTransport(
                process,
                new NamedPipeClientStream(
                    ".",
                    pipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous));
        }

        private DuplexWorkerProcess StartWithHandle(TimeSpan heartbeatInterval)
        {
            // The interval is passed as both of the first two arguments, and Launch takes the
            // place of the default way of starting the worker.
            var worker = new DuplexWorkerProcess(heartbeatInterval, heartbeatInterval, 2, null, Launch);
            worker.Start(Handler);
            return worker;
        }

        private void AssertWorkerUnavailable(DuplexWorkerProcess worker)
        {
            // Waits up to 10 s for the fault token to be cancelled before it checks the state and
            // the exception.
            Assert.True(worker.FaultCancellationToken.WaitHandle.WaitOne(Timeout));
            Assert.Equal(WorkerProcessTerminalState.WorkerUnavailable, worker.TerminalState);
            Assert.IsType<WorkerUnavailableException>(worker.TerminalException);
            // The worker process must have ended as well.
            Assert.True(_launched.WaitForExit(Timeout));
        }

        [Fact]
        public async Task Start_ServesThePipe_AndCompleteThenDisposeEndsCompleted()
        {
            using (var worker = new DuplexWorkerProcess())
            {
                worker.Start(Handler);

                Assert.True(await worker.Channel.InvokeAsync<object, bool>(
                    "ping", null, Timeout, CancellationToken.None));
                // The worker answers only "ping", so this call fails with an IpcException.
                await Assert.ThrowsAsync<IpcException>(() => worker.Channel.InvokeAsync<object, bool>(
                    "nosuch", null, Timeout, CancellationToken.None));
                Assert.True(worker.Complete());
                // Complete reports true only the first time.
                Assert.False(worker.Complete());
                worker.Dispose();
                Assert.Equal(WorkerProcessTerminalState.Completed, worker.TerminalState);
            }
            // Checked after the using block has disposed the host.
            WorkerCollection.AssertNoWorkerRuns();
        }

        [Fact]
        public void WorkerKilledFromOutside_MakesTheWorkerUnavailable()
        {
            using (DuplexWorkerProcess worker = StartWithHandle(TimeSpan.FromSeconds(30)))
            {
                _launched.Kill();

                AssertWorkerUnavailable(worker);
            }
        }

        [Fact]
        public void WorkerThatStopsAnswering_IsCaughtByTheHeartbeat()
        {
            using (DuplexWorkerProcess worker = StartWithHandle(TimeSpan.FromMilliseconds(100)))
            {
                Assert.True(worker.IsRunning);
                // SIGSTOP keeps the process alive but silent.
                Process.Start("kill", "-STOP " + _launched.Id).WaitForExit();

                AssertWorkerUnavailable(worker);
                // Checks that the recorded failure names the heartbeat rather than some other
                // cause.
                Assert.Contains("heartbeat", worker.TerminalException.Message);
            }
        }

        [Fact]
        public void UserStopBeforeStart_MakesStartThrow()
        {
            var worker = new DuplexWorkerProcess();
            worker.RequestUserStop();

            Assert.Throws<OperationCanceledException>(() => worker.Start(Handler));
            Assert.Equal(WorkerProcessTerminalState.StoppedByUser, worker.TerminalState);
        }

        [Fact]
        public void UserStopDuringStart_MakesStartThrow_AndKillsTheWorker()
        {
            DuplexWorkerProcess worker = null;
            // The last argument requests a stop while Start is running. worker is assigned before
            // Start, so the lambda sees it.
            worker = new DuplexWorkerProcess(
                Timeout, Timeout, 2, null, Launch, () => worker.RequestUserStop());

            Assert.Throws<OperationCanceledException>(() => worker.Start(Handler));
            Assert.Equal(WorkerProcessTerminalState.StoppedByUser, worker.TerminalState);
            // The launched process must still end after the aborted start.
            Assert.True(_launched.WaitForExit(Timeout));
        }

        [Fact]
        public void UserStopAfterStart_TurnsCompleteIntoStoppedByUser()
        {
            using (DuplexWorkerProcess worker = StartWithHandle(Timeout))
            {
                worker.RequestUserStop();
                // A stop request alone doesn't end the run.
                Assert.True(worker.IsRunning);

                Assert.True(worker.Complete());
                // Complete then records StoppedByUser instead of Completed.
                Assert.Equal(WorkerProcessTerminalState.StoppedByUser, worker.TerminalState);
                Assert.False(worker.Complete());
            }
            // Checked after the using block has disposed the host.
            Assert.True(_launched.WaitForExit(Timeout));
        }

        [Fact]
        public void Dispose_KillsTheWorker_AndSecondStartThrows()
        {
            DuplexWorkerProcess worker = StartWithHandle(Timeout);

            // A second Start on a running host throws.
            Assert.Throws<InvalidOperationException>(() => worker.Start(Handler));
            worker.Dispose();
            // Disposing twice doesn't throw.
            worker.Dispose();

            Assert.Equal(WorkerProcessTerminalState.Disposed, worker.TerminalState);
            Assert.True(_launched.WaitForExit(Timeout));
        }
    }
}

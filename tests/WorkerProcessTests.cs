/*
 * Tests how WorkerProcess and DuplexWorkerProcess launch the worker executable, whose path they
 * take from the WORKER_PATH environment variable. Each test's constructor sets that variable from
 * the test assembly's WorkerPath metadata, and the shared collection keeps these tests from
 * running in parallel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Tunny.Core.Ipc;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// Shared by the tests that launch the stand-in worker, so that none changes WORKER_PATH while
    /// another reads it.
    /// </summary>
    [CollectionDefinition("Worker")]
    public class WorkerCollection
    {
        public static void UseStandIn()
        {
            // Single throws unless the test assembly carries exactly one WorkerPath metadata
            // attribute.
            Environment.SetEnvironmentVariable(
                "WORKER_PATH",
                typeof(WorkerCollection).Assembly
                    .GetCustomAttributes<AssemblyMetadataAttribute>()
                    .Single(attribute => attribute.Key == "WorkerPath").Value);
        }

        public static void AssertNoWorkerRuns()
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Polls every 20 ms for any process named Worker and fails after 10 seconds, so a kill
            // that completes shortly after Dispose still passes.
            while (Process.GetProcessesByName("Worker").Length > 0)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "a worker is still running");
                System.Threading.Thread.Sleep(20);
            }
        }
    }

    [Collection("Worker")]
    public class WorkerProcessTests
    {
        public WorkerProcessTests()
        {
            WorkerCollection.UseStandIn();
        }

        [Fact]
        public void Start_ConnectsToTheWorker_AndDisposeKillsIt()
        {
            using (var worker = new WorkerProcess())
            {
                worker.Start();

                Assert.True(worker.IsRunning);
                Assert.True(worker.Client.Invoke<object, bool>("ping", null));
            }
            // Checked after the using block, because Dispose is what must end the process.
            WorkerCollection.AssertNoWorkerRuns();
        }

        [Fact]
        public void MissingWorker_FailsBothLaunchers()
        {
            // Later tests are unaffected because each test's constructor sets the variable again.
            Environment.SetEnvironmentVariable("WORKER_PATH", "/nonexistent/Worker");

            Assert.Throws<FileNotFoundException>(() => new WorkerProcess().Start());
            var duplexWorker = new DuplexWorkerProcess();
            // The duplex launcher wraps the FileNotFoundException and records the failure in
            // TerminalState.
            WorkerUnavailableException error = Assert.Throws<WorkerUnavailableException>(() =>
                duplexWorker.Start(request => null));
            Assert.IsType<FileNotFoundException>(error.InnerException);
            Assert.Equal(WorkerProcessTerminalState.WorkerUnavailable, duplexWorker.TerminalState);
        }
    }
}

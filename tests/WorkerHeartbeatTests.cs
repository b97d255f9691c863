/*
 * Tests WorkerHeartbeat with a scripted ping, a counting report callback and a delay that
 * completes at once, so the pings follow one another without waiting. The first test checks how
 * failures are counted and that the report comes once. The second checks that a failure landing
 * after Dispose is not reported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Tunny.Core.Ipc;
using Xunit;

namespace Core.Tests
{
    public class WorkerHeartbeatTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public void OnlyConsecutiveFailuresUpToTheThreshold_AreReportedOnce()
        {
            // false and a throw both fail; the success in third place resets the count.
            bool?[] results = { false, null, true, false, null, false, false };
            int pings = 0;
            int reports = 0;
            Exception reported = null;
            var done = new ManualResetEventSlim();
            var heartbeat = new WorkerHeartbeat(
                (timeout, token) =>
                {
                    // Trace with a threshold of 3: fail, fail, then a success resets the count;
                    // then fail, fail, fail reaches 3 on the sixth ping. The seventh entry is
                    // never read.
                    bool? result = results[Interlocked.Increment(ref pings) - 1];
                    if (result == null)
                        throw new TimeoutException();
                    return Task.FromResult(result.Value);
                },
                exception =>
                {
                    Interlocked.Increment(ref reports);
                    reported = exception;
                    done.Set();
                },
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(1),
                3,
                (interval, token) => Task.CompletedTask);

            heartbeat.Start();

            Assert.True(done.Wait(Timeout));
            Assert.IsType<WorkerUnavailableException>(reported);
            Assert.Equal(6, pings);
            Assert.Equal(1, reports);
            heartbeat.Dispose();
        }

        [Fact]
        public void NothingIsReported_AfterDispose()
        {
            var ping = new TaskCompletionSource<bool>();
            var pinging = new ManualResetEventSlim();
            var reported = new ManualResetEventSlim();
            var heartbeat = new WorkerHeartbeat(
                (timeout, token) =>
                {
                    pinging.Set();
                    return ping.Task;
                },
                exception => reported.Set(),
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(1),
                1,
                (interval, token) => Task.CompletedTask);
            heartbeat.Start();
            Assert.True(pinging.Wait(Timeout));

            heartbeat.Dispose();
            // With a threshold of 1, this failure would be reported if the heartbeat were still
            // live.
            ping.SetException(new TimeoutException());

            // Allows 300 ms for a report that must not come.
            Assert.False(reported.Wait(300));
        }
    }
}

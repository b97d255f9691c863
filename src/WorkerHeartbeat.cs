/*
 * Pings the worker on a background task and reports once when it stops answering. Start launches a
 * loop that waits an interval, pings with a timeout and counts consecutive failures. Reaching the
 * threshold, or an unexpected error in the loop itself, calls the failure callback once and ends
 * the loop. Dispose only cancels the shared token; the loop then exits quietly and reports no
 * failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tunny.Core.Ipc
{
    internal sealed class WorkerHeartbeat : IDisposable
    {
        private readonly Func<TimeSpan, CancellationToken, Task<bool>> _ping;
        private readonly Action<Exception> _failure;
        private readonly TimeSpan _interval;
        private readonly TimeSpan _pingTimeout;
        private readonly int _failureThreshold;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly CancellationTokenSource _stop =
            new CancellationTokenSource();
        private Task _loop;
        private int _started;
        private int _failureReported;

        public WorkerHeartbeat(
            Func<TimeSpan, CancellationToken, Task<bool>> ping,
            Action<Exception> failure,
            TimeSpan interval,
            TimeSpan pingTimeout,
            int failureThreshold,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _ping = ping ?? throw new ArgumentNullException(nameof(ping));
            _failure = failure ?? throw new ArgumentNullException(nameof(failure));
            if (interval <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(interval));
            if (pingTimeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(pingTimeout));
            if (failureThreshold <= 0)
                throw new ArgumentOutOfRangeException(nameof(failureThreshold));
            _interval = interval;
            _pingTimeout = pingTimeout;
            _failureThreshold = failureThreshold;
            // A null delay means real timing through Task.Delay; any delay with the same signature
            // can replace it.
            _delay = delay ?? Task.Delay;
        }

        public void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                throw new InvalidOperationException(
                    "Worker heartbeat has already started.");
            }

            // The loop runs on the thread pool, so Start returns immediately.
            _loop = Task.Run(RunAsync);
        }

        private async Task RunAsync()
        {
            int consecutiveFailures = 0;
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    await _delay(_interval, _stop.Token)
                        .ConfigureAwait(false);
                    // A delay that ignores the token could return after Dispose; this check stops
                    // a ping from being sent then.
                    if (_stop.IsCancellationRequested)
                        return;

                    try
                    {
                        bool ok = await _ping(_pingTimeout, _stop.Token)
                            .ConfigureAwait(false);
                        if (!ok)
                        {
                            throw new IpcException(
                                "Worker returned an unsuccessful heartbeat.");
                        }

                        consecutiveFailures = 0;
                    }
                    catch (OperationCanceledException)
                        when (_stop.IsCancellationRequested)
                    {
                        // Cancellation means stop only when the token was cancelled; any other
                        // OperationCanceledException falls to the next catch and counts as a
                        // failure.
                        return;
                    }
                    catch (Exception exception)
                    {
                        consecutiveFailures++;
                        // Example with a threshold of 3: fail, fail, succeed resets the count to
                        // 0, while fail, fail, fail reports on the third and ends the loop.
                        if (consecutiveFailures < _failureThreshold)
                            continue;

                        ReportFailure(new WorkerUnavailableException(
                            $"Worker heartbeat failed " +
                            $"{consecutiveFailures} times consecutively.",
                            exception));
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
                when (_stop.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Reached when the delay itself throws; such errors after Dispose are dropped.
                if (!_stop.IsCancellationRequested)
                {
                    ReportFailure(new WorkerUnavailableException(
                        "Worker heartbeat stopped unexpectedly.",
                        exception));
                }
            }
        }

        /// <summary>
        /// Reports at most once and never after Dispose; exceptions from the callback are swallowed
        /// so the loop ends normally.
        /// </summary>
        private void ReportFailure(Exception exception)
        {
            if (_stop.IsCancellationRequested)
                return;
            if (Interlocked.Exchange(ref _failureReported, 1) != 0)
                return;

            try
            {
                _failure(exception);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does not wait for the loop; a ping already in flight is cancelled through the token, and
        /// its outcome is not reported.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
        }
    }
}

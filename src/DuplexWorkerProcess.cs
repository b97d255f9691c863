/*
 * Launches a worker process, connects a duplex pipe to it and watches it until it reaches one
 * terminal state. Start gets a transport (process plus connected pipe) from a factory and
 * publishes it under _lifecycleLock. It then wraps the pipe in a DuplexRpcChannel and starts a
 * WorkerHeartbeat that pings over that channel. Process exit, channel faults, heartbeat failure,
 * Complete, RequestUserStop and Dispose all lead into TryTransition or Dispose, where only the
 * first change away from Running is kept. EnsureCleanup then runs once, taking the heartbeat,
 * channel, pipe and process out of the fields and tearing them down outside the lock.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Tunny.Core.Ipc
{
    /// <summary>
    /// Holds at most one worker per instance: Start may be called once, and once the state leaves
    /// Running it never returns to it.
    /// </summary>
    public sealed class DuplexWorkerProcess : IDisposable
    {
        /// <summary>
        /// Pause the heartbeat takes before each ping.
        /// </summary>
        private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Timeout passed to each ping the heartbeat sends through the channel.
        /// </summary>
        private static readonly TimeSpan DefaultPingTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Upper bound for the pipe ConnectAsync in ConnectTransport; when it expires the connect
        /// throws and startup fails.
        /// </summary>
        private const int ConnectTimeoutMilliseconds = 30000;
        /// <summary>
        /// How long WaitForExit blocks after a kill, both in cleanup when a wait was requested and
        /// in StopAndDisposeProcess.
        /// </summary>
        private const int ProcessShutdownWaitMilliseconds = 2000;

        /// <summary>
        /// With the defaults, three failed pings in a row, each about 2 seconds apart, mark the
        /// worker unavailable; one success resets the count.
        /// </summary>
        private const int DefaultHeartbeatFailureThreshold = 3;

        private readonly TimeSpan _heartbeatInterval;
        private readonly TimeSpan _pingTimeout;
        private readonly int _heartbeatFailureThreshold;
        /// <summary>
        /// Optional delay handed to the heartbeat; null makes WorkerHeartbeat fall back to
        /// Task.Delay.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        /// <summary>
        /// Produces the process and connected pipe, and receives the startup token so a stop
        /// request can cut a pending connect short.
        /// </summary>
        private readonly Func<CancellationToken, DuplexWorkerTransport> _transportFactory;
        /// <summary>
        /// Optional hook run in Start after the transport is published and before the post-start
        /// checks.
        /// </summary>
        private readonly Action _afterStartStopCheck;
        /// <summary>
        /// Guards the state fields, the published resources and the one-time cleanup flag;
        /// callbacks and teardown run outside it.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        /// <summary>
        /// Cancelled by RequestUserStop, EnsureCleanup and Dispose, so a connect still pending in
        /// the transport factory stops.
        /// </summary>
        private readonly CancellationTokenSource _startupCancellation =
            new CancellationTokenSource();
        /// <summary>
        /// Cancelled whenever a WorkerUnavailable transition is requested, even if a pending stop
        /// turns it into StoppedByUser; Complete, a user stop or Dispose on their own never cancel
        /// it.
        /// </summary>
        private readonly CancellationTokenSource _faultCancellation =
            new CancellationTokenSource();

        /// <summary>
        /// Set together in TryInitializeTransport and cleared together in EnsureCleanup, so null
        /// means not yet started or already cleaned up.
        /// </summary>
        private Process _process;
        private NamedPipeClientStream _pipe;
        private DuplexRpcChannel _channel;
        private WorkerHeartbeat _heartbeat;
        /// <summary>
        /// Exception that belongs to the terminal state; read and written only under
        /// _lifecycleLock.
        /// </summary>
        private Exception _terminalException;
        /// <summary>
        /// Stored as an int so it can be read with Volatile.Read outside the lock; it is changed
        /// only while the lock is held.
        /// </summary>
        private int _terminalState =
            (int)WorkerProcessTerminalState.Running;
        /// <summary>
        /// 0/1 flag that makes a second Start throw.
        /// </summary>
        private int _startRequested;
        /// <summary>
        /// Set by RequestUserStop; it does not change the state itself, but it turns a later fault,
        /// completion or start failure into StoppedByUser.
        /// </summary>
        private int _userStopRequested;
        /// <summary>
        /// 0/1 flag that makes EnsureCleanup run only once.
        /// </summary>
        private int _cleanupStarted;
        /// <summary>
        /// 0/1 flag telling cleanup to wait for the process to exit after killing it; only
        /// forced-cleanup transitions set it.
        /// </summary>
        private int _waitForExitRequested;

        /// <summary>
        /// Uses the launcher-based transport and the default heartbeat settings; the null delay
        /// means Task.Delay.
        /// </summary>
        public DuplexWorkerProcess()
            : this(
                DefaultHeartbeatInterval,
                DefaultPingTimeout,
                DefaultHeartbeatFailureThreshold,
                null,
                CreateDefaultTransport,
                null)
        {
        }

        internal DuplexWorkerProcess(
            TimeSpan heartbeatInterval,
            TimeSpan pingTimeout,
            int heartbeatFailureThreshold,
            Func<TimeSpan, CancellationToken, Task> delay)
            : this(
                heartbeatInterval,
                pingTimeout,
                heartbeatFailureThreshold,
                delay,
                CreateDefaultTransport,
                null)
        {
        }

        /// <summary>
        /// Adapts a factory that takes no token; such a factory never sees a stop request during
        /// connect.
        /// </summary>
        internal DuplexWorkerProcess(
            TimeSpan heartbeatInterval,
            TimeSpan pingTimeout,
            int heartbeatFailureThreshold,
            Func<TimeSpan, CancellationToken, Task> delay,
            Func<DuplexWorkerTransport> transportFactory)
            : this(
                heartbeatInterval,
                pingTimeout,
                heartbeatFailureThreshold,
                delay,
                IgnoreStartupCancellation(transportFactory),
                null)
        {
        }

        internal DuplexWorkerProcess(
            TimeSpan heartbeatInterval,
            TimeSpan pingTimeout,
            int heartbeatFailureThreshold,
            Func<TimeSpan, CancellationToken, Task> delay,
            Func<DuplexWorkerTransport> transportFactory,
            Action afterStartStopCheck)
            : this(
                heartbeatInterval,
                pingTimeout,
                heartbeatFailureThreshold,
                delay,
                IgnoreStartupCancellation(transportFactory),
                afterStartStopCheck)
        {
        }

        internal DuplexWorkerProcess(
            TimeSpan heartbeatInterval,
            TimeSpan pingTimeout,
            int heartbeatFailureThreshold,
            Func<TimeSpan, CancellationToken, Task> delay,
            Func<CancellationToken, DuplexWorkerTransport> transportFactory)
            : this(
                heartbeatInterval,
                pingTimeout,
                heartbeatFailureThreshold,
                delay,
                transportFactory,
                null)
        {
        }

        /// <summary>
        /// Requires every timing value and the failure threshold to be strictly positive; the delay
        /// and the hook may be null, but the factory may not.
        /// </summary>
        internal DuplexWorkerProcess(
            TimeSpan heartbeatInterval,
            TimeSpan pingTimeout,
            int heartbeatFailureThreshold,
            Func<TimeSpan, CancellationToken, Task> delay,
            Func<CancellationToken, DuplexWorkerTransport> transportFactory,
            Action afterStartStopCheck)
        {
            if (heartbeatInterval <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(heartbeatInterval));
            if (pingTimeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(pingTimeout));
            if (heartbeatFailureThreshold <= 0)
                throw new ArgumentOutOfRangeException(nameof(heartbeatFailureThreshold));

            _heartbeatInterval = heartbeatInterval;
            _pingTimeout = pingTimeout;
            _heartbeatFailureThreshold = heartbeatFailureThreshold;
            _delay = delay;
            _transportFactory = transportFactory ??
                throw new ArgumentNullException(nameof(transportFactory));
            _afterStartStopCheck = afterStartStopCheck;
        }

        /// <summary>
        /// Null before Start publishes it and null again after cleanup; it is read without the
        /// lock.
        /// </summary>
        public DuplexRpcChannel Channel
        {
            get { return _channel; }
        }

        public WorkerProcessTerminalState TerminalState
        {
            get
            {
                return (WorkerProcessTerminalState)Volatile.Read(
                    ref _terminalState);
            }
        }

        /// <summary>
        /// Lets callers tie their own work to the worker's health; see _faultCancellation for when
        /// it fires.
        /// </summary>
        public CancellationToken FaultCancellationToken
        {
            get { return _faultCancellation.Token; }
        }

        public Exception TerminalException
        {
            get
            {
                lock (_lifecycleLock)
                {
                    return _terminalException;
                }
            }
        }

        /// <summary>
        /// False before start and after cleanup, because cleanup clears _process; a Process with no
        /// associated process counts as exited.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                Process process = _process;
                return process != null && !HasExited(process);
            }
        }

        /// <summary>
        /// Runs the whole startup on the calling thread and blocks during connect. On any failure
        /// it settles a terminal state, releases whatever was created and throws. A user stop
        /// throws OperationCanceledException, a worker failure rethrows the stored
        /// WorkerUnavailableException, and any other case throws a new WorkerUnavailableException
        /// that wraps the cause.
        /// </summary>
        public void Start(Func<RpcRequest, RpcResponse> handler)
        {
            // This throw happens outside the try, so a second Start call does not tear down the
            // worker started by the first.
            BeginStart();

            DuplexWorkerTransport transport = null;
            // Once this is true, EnsureCleanup owns the pipe and the process; before that, the
            // catch block must dispose the transport itself.
            bool transportPublished = false;
            try
            {
                ThrowIfUserStopRequested();
                // May block for up to the connect timeout; the startup token lets RequestUserStop
                // or Dispose cancel it.
                transport = _transportFactory(_startupCancellation.Token);
                if (transport == null)
                {
                    throw new InvalidOperationException(
                        "The worker transport factory returned null.");
                }

                Process process;
                // Returns false without publishing when the state already left Running, cleanup
                // began or a stop was requested while the factory ran.
                if (!TryInitializeTransport(
                        transport,
                        handler,
                        out transportPublished,
                        out process))
                {
                    // These checks give the more specific stop or terminal-state error; the
                    // generic message is thrown only when neither applies.
                    ThrowIfUserStopRequested();
                    EnsureActive();
                    throw new InvalidOperationException(
                        "Worker startup was cancelled.");
                }

                ThrowIfUserStopRequested();
                EnsureActive();
                // The hook runs between two rounds of the same checks, so a stop it triggers is
                // still seen.
                _afterStartStopCheck?.Invoke();
                // The process may have exited before the Exited handler was attached, in which
                // case no event arrives; this raises the same transition by hand.
                if (HasExited(process))
                    ProcessExited(process, EventArgs.Empty);
                ThrowIfUserStopRequested();
                // Reports a fault, exit or completion that happened during startup, even when no
                // stop was requested.
                ThrowIfStartTerminated();
            }
            catch (Exception exception)
            {
                // Only the first transition wins; a state that a fault already settled is kept.
                if (TerminalState == WorkerProcessTerminalState.Running)
                {
                    if (UserStopRequested)
                    {
                        TransitionToUserStop();
                    }
                    else
                    {
                        TransitionToWorkerUnavailable(
                            new WorkerUnavailableException(
                                "The worker failed to start.",
                                exception));
                    }
                }

                // Read before cleanup; the later checks read the state again, which cleanup does
                // not change.
                Exception terminalException = TerminalException;
                // EnsureCleanup does not know an unpublished transport, so that transport is
                // killed and disposed here.
                if (!transportPublished)
                    DisposeTransport(transport);
                EnsureCleanup();

                if (TerminalState ==
                    WorkerProcessTerminalState.StoppedByUser)
                {
                    throw new OperationCanceledException(
                        "Worker stop was requested.",
                        exception);
                }

                // Rethrows the stored exception; a Completed or Disposed state falls through to a
                // fresh wrapper.
                if (TerminalState ==
                        WorkerProcessTerminalState.WorkerUnavailable &&
                    terminalException != null)
                {
                    throw terminalException;
                }

                throw new WorkerUnavailableException(
                    "The worker failed to start.",
                    exception);
            }
        }

        /// <summary>
        /// Throws the stored terminal exception if there is one; a state without one, such as
        /// Completed, gives ObjectDisposedException instead.
        /// </summary>
        private void ThrowIfStartTerminated()
        {
            if (TerminalState == WorkerProcessTerminalState.Running)
                return;

            Exception exception = TerminalException;
            if (exception != null)
                throw exception;

            throw new ObjectDisposedException(nameof(DuplexWorkerProcess));
        }

        /// <summary>
        /// Only records the request and cancels any pending connect. The state becomes
        /// StoppedByUser at the next transition, Start check or Dispose. Once the state has left
        /// Running, this does nothing.
        /// </summary>
        public void RequestUserStop()
        {
            lock (_lifecycleLock)
            {
                if (_terminalState !=
                    (int)WorkerProcessTerminalState.Running)
                {
                    return;
                }

                Volatile.Write(ref _userStopRequested, 1);
            }

            CancelStartup();
        }

        private bool UserStopRequested
        {
            get { return Volatile.Read(ref _userStopRequested) != 0; }
        }

        /// <summary>
        /// If another state won the race first, nothing is thrown here, and the caller's later
        /// checks report that state instead.
        /// </summary>
        private void ThrowIfUserStopRequested()
        {
            if (!UserStopRequested)
                return;

            TransitionToUserStop();
            if (TerminalState ==
                WorkerProcessTerminalState.StoppedByUser)
            {
                throw new OperationCanceledException(
                    "Worker stop was requested.");
            }
        }

        /// <summary>
        /// Forces cleanup, including a wait for the process to exit.
        /// </summary>
        private void TransitionToUserStop()
        {
            TryTransition(
                WorkerProcessTerminalState.StoppedByUser,
                new OperationCanceledException("Worker stop was requested."),
                forceCleanup: true);
        }

        /// <summary>
        /// Marks a normal finish without tearing anything down; the process and pipe stay until
        /// Dispose, which then kills the process without waiting. Returns false if a terminal state
        /// was already set; a pending stop turns the result into StoppedByUser while still
        /// returning true.
        /// </summary>
        public bool Complete()
        {
            return TryTransition(
                WorkerProcessTerminalState.Completed,
                null,
                forceCleanup: false);
        }

        /// <summary>
        /// Subscribed to Process.Exited, so it can run on a thread-pool thread at the same time as
        /// Start or Dispose.
        /// </summary>
        private void ProcessExited(object sender, EventArgs args)
        {
            TransitionToWorkerUnavailable(
                new WorkerUnavailableException(
                    "The worker process exited unexpectedly."));
        }

        private void OnChannelFault(Exception exception)
        {
            TransitionToWorkerUnavailable(new WorkerUnavailableException(
                "The worker IPC channel failed.",
                exception));
        }

        private void OnHeartbeatFailure(Exception exception)
        {
            TransitionToWorkerUnavailable(exception);
        }

        /// <summary>
        /// Wraps anything that is not already a WorkerUnavailableException, so an accepted
        /// WorkerUnavailable state stores that type.
        /// </summary>
        private void TransitionToWorkerUnavailable(Exception exception)
        {
            var unavailableException = exception as WorkerUnavailableException
                ?? new WorkerUnavailableException(
                    "The worker is unavailable.",
                    exception);
            // When a terminal state already exists, the channel is aborted with that earlier
            // exception instead; after cleanup _channel is null and this does nothing.
            if (!TryTransition(
                    WorkerProcessTerminalState.WorkerUnavailable,
                    unavailableException,
                    forceCleanup: true))
            {
                Exception terminalException = TerminalException;
                if (terminalException != null)
                    _channel?.Abort(terminalException);
            }
        }

        /// <summary>
        /// Sets the terminal state at most once under the lock, then acts outside it: it cancels
        /// the fault token, disposes the heartbeat and, when forceCleanup is set, runs
        /// EnsureCleanup. Returns false when the state had already left Running. A repeated
        /// WorkerUnavailable request against a WorkerUnavailable state still cancels the fault
        /// token again, which has no further effect.
        /// </summary>
        private bool TryTransition(
            WorkerProcessTerminalState requestedState,
            Exception exception,
            bool forceCleanup)
        {
            WorkerHeartbeat heartbeat = null;
            var finalState = requestedState;
            Exception finalException = exception;
            bool abortChannel = requestedState ==
                WorkerProcessTerminalState.WorkerUnavailable;
            bool accepted = false;

            lock (_lifecycleLock)
            {
                if (_terminalState !=
                    (int)WorkerProcessTerminalState.Running)
                {
                    abortChannel = abortChannel && _terminalState ==
                        (int)WorkerProcessTerminalState.WorkerUnavailable;
                }
                else
                {
                    if (requestedState ==
                            WorkerProcessTerminalState.WorkerUnavailable ||
                        requestedState ==
                            WorkerProcessTerminalState.Completed)
                    {
                        // A concurrent stop request must not race a worker exit or
                        // fault into a misleading final state.
                        if (Volatile.Read(ref _userStopRequested) != 0)
                        {
                            // Example: the process exits after RequestUserStop but before Start's
                            // next check, so the state becomes StoppedByUser, yet abortChannel
                            // below still follows the requested WorkerUnavailable and cancels the
                            // fault token.
                            finalState =
                                WorkerProcessTerminalState.StoppedByUser;
                            finalException = new OperationCanceledException(
                                "Worker stop was requested.");
                        }
                    }

                    _terminalState = (int)finalState;
                    _terminalException = finalException;
                    // Captured under the lock and disposed outside it; disposing only cancels the
                    // heartbeat's token.
                    heartbeat = _heartbeat;
                    abortChannel = requestedState ==
                        WorkerProcessTerminalState.WorkerUnavailable;
                    // Only stop and fault transitions ask cleanup to wait for exit; Complete and
                    // Dispose do not.
                    if (forceCleanup)
                        Volatile.Write(ref _waitForExitRequested, 1);
                    accepted = true;
                }
            }

            if (abortChannel)
                _faultCancellation.Cancel();
            if (!accepted)
                return false;

            // Stops the pings even when no cleanup follows, as after Complete.
            heartbeat?.Dispose();
            if (forceCleanup)
                EnsureCleanup();
            return true;
        }

        private void EnsureActive()
        {
            if (TerminalState != WorkerProcessTerminalState.Running)
                throw new ObjectDisposedException(nameof(DuplexWorkerProcess));
        }

        /// <summary>
        /// Checks and sets the start flag under the same lock that transitions take, so Start
        /// cannot begin after a terminal state was set.
        /// </summary>
        private void BeginStart()
        {
            lock (_lifecycleLock)
            {
                EnsureActive();

                if (Interlocked.Exchange(ref _startRequested, 1) != 0)
                {
                    throw new InvalidOperationException(
                        "Worker process has already started.");
                }
            }
        }

        /// <summary>
        /// Publishes the transport and wires up monitoring entirely under the lock, so
        /// EnsureCleanup sees either all of the new fields or none of them.
        /// </summary>
        private bool TryInitializeTransport(
            DuplexWorkerTransport transport,
            Func<RpcRequest, RpcResponse> handler,
            out bool transportPublished,
            out Process process)
        {
            transportPublished = false;
            process = null;

            lock (_lifecycleLock)
            {
                if (_terminalState !=
                        (int)WorkerProcessTerminalState.Running ||
                    _cleanupStarted != 0 ||
                    UserStopRequested)
                {
                    return false;
                }

                process = transport.Process;
                _process = process;
                _pipe = transport.Pipe;
                transportPublished = true;

                var channel = new DuplexRpcChannel(
                    _pipe,
                    handler,
                    OnChannelFault);
                _channel = channel;
                // The heartbeat sends the method "ping" through this same channel; a false reply
                // or an exception counts as a failed ping.
                _heartbeat = new WorkerHeartbeat(
                    (timeout, cancellationToken) =>
                        channel.InvokeAsync<object, bool>(
                            "ping",
                            null,
                            timeout,
                            cancellationToken),
                    OnHeartbeatFailure,
                    _heartbeatInterval,
                    _pingTimeout,
                    _heartbeatFailureThreshold,
                    _delay);

                // Both the heartbeat start and the Exited subscription happen under the lock, so a
                // transition from either callback waits until publishing is finished.
                _heartbeat.Start();

                _process.Exited += ProcessExited;
                // The handler is attached before raising is enabled; an exit before this point is
                // caught by the HasExited check in Start.
                _process.EnableRaisingEvents = true;
                return true;
            }
        }

        /// <summary>
        /// The first caller takes the resources out of the fields under the lock, and later callers
        /// return at once. Teardown goes heartbeat, channel abort, pipe, then process. Each step
        /// swallows its own exceptions, so one failure does not skip the rest.
        /// </summary>
        private void EnsureCleanup()
        {
            WorkerHeartbeat heartbeat;
            DuplexRpcChannel channel;
            NamedPipeClientStream pipe;
            Process process;
            Exception exception;
            bool waitForExit;

            lock (_lifecycleLock)
            {
                if (_cleanupStarted != 0)
                    return;

                _cleanupStarted = 1;
                heartbeat = _heartbeat;
                channel = _channel;
                pipe = _pipe;
                process = _process;
                _heartbeat = null;
                _channel = null;
                _pipe = null;
                _process = null;
                // Pending channel calls fail with the terminal exception, or with a disposal error
                // when none was stored, as after Complete.
                exception = _terminalException ??
                    new IpcException("Worker process was disposed.");
                waitForExit = Volatile.Read(
                    ref _waitForExitRequested) != 0;
            }

            // Also stops any connect still running in Start.
            CancelStartup();

            try
            {
                heartbeat?.Dispose();
            }
            catch (Exception)
            {
            }

            try
            {
                channel?.Abort(exception);
            }
            catch (Exception)
            {
            }

            try
            {
                pipe?.Dispose();
            }
            catch (Exception)
            {
            }

            if (process == null)
                return;

            try
            {
                // Unsubscribed before the kill, so the exit that the kill causes is not reported
                // through ProcessExited.
                process.Exited -= ProcessExited;
                if (!HasExited(process))
                    process.Kill();
                // Waits at most 2000 ms, even when the process had already exited; a worker still
                // alive after that is disposed anyway.
                if (waitForExit)
                {
                    process.WaitForExit(
                        ProcessShutdownWaitMilliseconds);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Disposed even when Kill or the wait threw.
                process.Dispose();
            }
        }

        /// <summary>
        /// Wraps a tokenless factory so it fits the constructor that takes a token; the token is
        /// dropped.
        /// </summary>
        private static Func<CancellationToken, DuplexWorkerTransport>
            IgnoreStartupCancellation(
                Func<DuplexWorkerTransport> transportFactory)
        {
            if (transportFactory == null)
                throw new ArgumentNullException(nameof(transportFactory));

            return cancellationToken => transportFactory();
        }

        /// <summary>
        /// Cancel can throw after the source is disposed or when a registered callback throws; both
        /// are ignored so cleanup continues.
        /// </summary>
        private void CancelStartup()
        {
            try
            {
                _startupCancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Used only for transports that were never published; the process is killed and then
        /// waited for.
        /// </summary>
        private static void DisposeTransport(
            DuplexWorkerTransport transport)
        {
            if (transport == null)
                return;

            try
            {
                transport.Pipe.Dispose();
            }
            catch (Exception)
            {
            }

            StopAndDisposeProcess(transport.Process, waitForExit: true);
        }

        /// <summary>
        /// Starts the worker with the extra "--duplex" argument and connects to the pipe name the
        /// launcher generated. If connecting fails, the pipe and the process are released before
        /// the error is rethrown, because the caller never receives them.
        /// </summary>
        private static DuplexWorkerTransport CreateDefaultTransport(
            CancellationToken startupCancellationToken)
        {
            Process process = WorkerProcessLauncher.Start(
                "--duplex",
                out string pipeName);
            var pipe = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            try
            {
                return ConnectTransport(
                    process,
                    pipe,
                    startupCancellationToken);
            }
            catch
            {
                pipe.Dispose();
                StopAndDisposeProcess(process);
                throw;
            }
        }

        /// <summary>
        /// Connects with no startup cancellation, so only a process exit or the timeout ends the
        /// wait early.
        /// </summary>
        internal static DuplexWorkerTransport ConnectTransport(
            Process process,
            NamedPipeClientStream pipe)
        {
            return ConnectTransport(
                process,
                pipe,
                CancellationToken.None);
        }

        /// <summary>
        /// Blocks until the pipe connects, the worker exits, the startup token fires or 30 seconds
        /// pass. A linked token source turns a process exit into a cancellation, so a dead worker
        /// ends the wait at once instead of after the timeout.
        /// </summary>
        internal static DuplexWorkerTransport ConnectTransport(
            Process process,
            NamedPipeClientStream pipe,
            CancellationToken startupCancellationToken)
        {
            using (var processExit = new CancellationTokenSource())
            using (var connectCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    processExit.Token,
                    startupCancellationToken))
            {
                // Exited can fire after the using blocks have disposed the source; the
                // ObjectDisposedException from that case is ignored.
                EventHandler onExited = (_, _) =>
                {
                    try
                    {
                        processExit.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                };

                process.Exited += onExited;
                try
                {
                    process.EnableRaisingEvents = true;
                    // An exit before the subscription raises no event, so it is checked directly;
                    // the connect then fails at once with OperationCanceledException.
                    if (HasExited(process))
                        processExit.Cancel();

                    pipe.ConnectAsync(
                        ConnectTimeoutMilliseconds,
                        connectCancellation.Token)
                        .GetAwaiter()
                        .GetResult();
                    // The worker may connect and then die; rejecting that case here keeps a dead
                    // process out of a returned transport.
                    if (HasExited(process))
                    {
                        throw new InvalidOperationException(
                            "The worker exited before the IPC pipe " +
                            "connected.");
                    }

                    return new DuplexWorkerTransport(process, pipe);
                }
                finally
                {
                    process.Exited -= onExited;
                }
            }
        }

        private static void StopAndDisposeProcess(Process process)
        {
            StopAndDisposeProcess(process, waitForExit: true);
        }

        /// <summary>
        /// Kills only a live process and waits only after such a kill, unlike EnsureCleanup, which
        /// also waits when the process had already exited.
        /// </summary>
        private static void StopAndDisposeProcess(
            Process process,
            bool waitForExit)
        {
            if (process == null)
                return;

            try
            {
                if (!HasExited(process))
                {
                    process.Kill();
                    if (waitForExit)
                    {
                        process.WaitForExit(
                            ProcessShutdownWaitMilliseconds);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Process.HasExited throws InvalidOperationException when no process is associated, and
        /// that case counts as exited.
        /// </summary>
        private static bool HasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        /// <summary>
        /// Settles StoppedByUser if a stop was requested, otherwise Disposed, but only while the
        /// state is still Running. It neither cancels the fault token nor asks cleanup to wait for
        /// exit unless an earlier transition did. A second call only repeats the startup cancel,
        /// and cleanup returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_lifecycleLock)
            {
                if (_terminalState ==
                    (int)WorkerProcessTerminalState.Running)
                {
                    bool userStop = UserStopRequested;
                    _terminalState = userStop
                        ? (int)WorkerProcessTerminalState.StoppedByUser
                        : (int)WorkerProcessTerminalState.Disposed;
                    _terminalException = userStop
                        ? new OperationCanceledException(
                            "Worker stop was requested.")
                        : new IpcException("Worker process was disposed.");
                }
            }

            CancelStartup();
            EnsureCleanup();
        }
    }
}

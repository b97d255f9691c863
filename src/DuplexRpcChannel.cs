/*
 * Pairs each outgoing call with its reply through a TaskCompletionSource stored under the call's
 * Id, and only then writes the request frame. One long-running reader takes every incoming frame:
 * it hands requests to the handler on the thread pool and completes the stored source for replies.
 * Callers and handler replies share the write lock, while the pending table and the closed
 * exception share the lock on _pending. The first Close, whether from the reader ending or from
 * Abort, fixes the closing exception and fails every stored call, and only a reader-caused close
 * reaches the fault callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Tunny.Core.Ipc
{
    /// <summary>
    /// Two-way RPC over one stream: both ends send requests and answer the other's, replies paired
    /// with their request by envelope Id. Reading starts on construction.
    /// </summary>
    public sealed class DuplexRpcChannel
    {
        private readonly Stream _stream;
        private readonly Func<RpcRequest, RpcResponse> _handler;
        private readonly Action<Exception> _fault;
        /// <summary>
        /// Lets one frame at a time onto the stream, so frames never interleave.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards the pending calls and the closed exception.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<IpcEnvelope>> _pending =
            new Dictionary<int, TaskCompletionSource<IpcEnvelope>>();
        /// <summary>
        /// Set once by the first Close and never cleared; InvokeAsync throws this same instance, so
        /// every later call fails with it.
        /// </summary>
        private Exception _closedException;
        /// <summary>
        /// Incremented before use, so the first Id is 1. Each end numbers its own calls, and
        /// IsResponse keeps a request and a reply with the same Id apart.
        /// </summary>
        private int _nextId;

        public DuplexRpcChannel(
            Stream stream,
            Func<RpcRequest, RpcResponse> handler,
            Action<Exception> fault)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            // May be null; it is only invoked through ?. in ReadLoop.
            _fault = fault;
            // LongRunning gives the blocking ReadMessage loop its own thread instead of holding a
            // pool thread for the channel's lifetime.
            Task.Factory.StartNew(
                ReadLoop,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }

        public async Task<TResponse> InvokeAsync<TRequest, TResponse>(
            string method,
            TRequest payload,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            var request = new IpcEnvelope
            {
                Id = Interlocked.Increment(ref _nextId),
                Method = method,
                Payload = JsonSerializer.SerializeToElement(payload, IpcJson.Options),
            };
            // Without RunContinuationsAsynchronously, the reader's TrySetResult could run the
            // caller's continuation inline on the read thread and stall every other incoming
            // frame.
            var reply = new TaskCompletionSource<IpcEnvelope>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before the write so that an immediate reply finds it. It is
            // registered under the same lock as Close so that a call can't be added after Close
            // took its snapshot and then wait forever.
            lock (_pending)
            {
                if (_closedException != null)
                    throw _closedException;
                _pending.Add(request.Id, reply);
            }

            IpcEnvelope response;
            try
            {
                using (var timeoutSource = new CancellationTokenSource(timeout))
                using (var callCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    timeoutSource.Token,
                    cancellationToken))
                {
                    try
                    {
                        // The token only bounds how long this caller waits; the frame itself is
                        // still written whole.
                        await WriteAsync(request).WaitAsync(callCancellation.Token)
                            .ConfigureAwait(false);
                        response = await reply.Task.WaitAsync(callCancellation.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                        when (timeoutSource.IsCancellationRequested &&
                              !cancellationToken.IsCancellationRequested)
                    {
                        // Reached only when the timeout fired and the caller's own token did not.
                        // If the caller's token fired, even together with the timeout, the
                        // OperationCanceledException passes through unchanged.
                        throw new TimeoutException(
                            $"The IPC call '{method}' got no answer within {timeout}.");
                    }
                }
            }
            finally
            {
                // Runs on success, timeout, cancellation and close alike. After Close has cleared
                // the table this Remove finds nothing, which is harmless.
                lock (_pending)
                {
                    _pending.Remove(request.Id);
                }
            }

            // A call failed by Close never gets here, because awaiting the faulted reply throws
            // the close exception itself.
            if (!response.Ok)
                throw new IpcException(response.Error ?? "Unknown peer error.");
            // A reply without payload yields default(TResponse), for example 0 for int or null for
            // string.
            if (response.Payload == null)
                return default;

            return JsonSerializer.Deserialize<TResponse>(response.Payload.Value, IpcJson.Options);
        }

        /// <summary>
        /// Fails every pending and later call with the exception and reports no fault afterwards;
        /// the stream is left to its owner.
        /// </summary>
        public void Abort(Exception exception)
        {
            // When Abort closes first, ReadLoop's later Close returns false and skips _fault.
            Close(exception);
        }

        /// <summary>
        /// Returns true only for the first caller. The pending sources are copied and then failed
        /// outside the lock, and TrySetException tolerates a source the reader already completed.
        /// </summary>
        private bool Close(Exception exception)
        {
            List<TaskCompletionSource<IpcEnvelope>> pending;
            lock (_pending)
            {
                if (_closedException != null)
                    return false;

                _closedException = exception;
                pending = new List<TaskCompletionSource<IpcEnvelope>>(_pending.Values);
                _pending.Clear();
            }

            foreach (TaskCompletionSource<IpcEnvelope> reply in pending)
                reply.TrySetException(exception);
            return true;
        }

        private void ReadLoop()
        {
            Exception cause;
            try
            {
                while (true)
                {
                    string json = IpcCodec.ReadMessage(_stream);
                    // Null marks a clean end at a frame boundary. A stream cut inside a frame
                    // throws instead, and the catch handles it.
                    if (json == null)
                    {
                        cause = new EndOfStreamException("The IPC peer closed the stream.");
                        break;
                    }

                    // A malformed frame throws here, and a literal null document leaves envelope
                    // null so that the next line throws. Either way the catch ends the loop and
                    // closes the channel.
                    IpcEnvelope envelope = JsonSerializer.Deserialize<IpcEnvelope>(
                        json,
                        IpcJson.Options);
                    if (!envelope.IsResponse)
                    {
                        // Answered off the reader, so a handler may call back over this channel.
                        Task.Run(() => AnswerAsync(envelope));
                        continue;
                    }

                    TaskCompletionSource<IpcEnvelope> reply;
                    lock (_pending)
                    {
                        // This lookup misses when the call already timed out, was cancelled or was
                        // closed, and the late reply is then dropped.
                        _pending.TryGetValue(envelope.Id, out reply);
                    }
                    reply?.TrySetResult(envelope);
                }
            }
            catch (Exception exception)
            {
                cause = exception;
            }

            // Pending and later calls see the cause wrapped in an IpcException. The fault callback
            // gets the raw cause, and only if this Close was the first.
            if (Close(new IpcException("The IPC channel failed.", cause)))
                _fault?.Invoke(cause);
        }

        private async Task AnswerAsync(IpcEnvelope request)
        {
            RpcResponse response;
            try
            {
                // A handler exception becomes a failure reply carrying its message, which the
                // caller then sees as an IpcException. A request without payload passes a default
                // JsonElement.
                response = _handler(new RpcRequest
                {
                    Method = request.Method,
                    Payload = request.Payload.GetValueOrDefault(),
                });
            }
            catch (Exception exception)
            {
                response = RpcResponse.Fail(exception.Message);
            }

            try
            {
                // The reply echoes the request's Id so that the peer's reader can find its pending
                // call.
                await WriteAsync(new IpcEnvelope
                {
                    Id = request.Id,
                    IsResponse = true,
                    Ok = response.Ok,
                    Error = response.Error,
                    Payload = response.Payload,
                }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The peer is gone; the reader reports that.
            }
        }

        /// <summary>
        /// Not cancellable: a frame once started is written whole, and a caller that stops waiting
        /// leaves the write to finish.
        /// </summary>
        private async Task WriteAsync(IpcEnvelope envelope)
        {
            // Serialized before the lock is taken, so the lock covers only the stream write.
            string json = JsonSerializer.Serialize(envelope, IpcJson.Options);
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await IpcCodec.WriteMessageAsync(_stream, json, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }
    }
}

/*
 * Starts a one-way worker host and a duplex one, then sends each command-line argument as a method
 * name with a null payload to both, printing the raw JSON reply or the IPC error message. The
 * duplex host gets a handler that refuses any request the worker sends back. After the loop the
 * duplex host is completed and both hosts are disposed, and then its final state is printed.
 */
using System;
using System.Text.Json;
using System.Threading;
using Tunny.Core.Ipc;

namespace Example
{
    /// <summary>
    /// Calls each method named on the command line through both worker hosts and prints the
    /// replies.
    /// </summary>
    internal static class Program
    {
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

        private static int Main(string[] args)
        {
            try
            {
                using (var worker = new WorkerProcess())
                using (var duplexWorker = new DuplexWorkerProcess())
                {
                    worker.Start();
                    duplexWorker.Start(request => RpcResponse.Fail("The host answers no requests."));

                    foreach (string method in args)
                    {
                        Print(method + " (one-way)", () =>
                            worker.Client.Invoke<object, JsonElement>(method, null));
                        // Blocks on the async call. A TimeoutException here is not an
                        // IpcException, so Print lets it through and Main ends with exit code 1.
                        Print(method + " (duplex)", () =>
                            duplexWorker.Channel.InvokeAsync<object, JsonElement>(
                                method,
                                null,
                                CallTimeout,
                                CancellationToken.None).GetAwaiter().GetResult());
                    }

                    duplexWorker.Complete();
                    worker.Dispose();
                    duplexWorker.Dispose();
                    Console.WriteLine("duplex worker: " + duplexWorker.TerminalState);
                }
                // With no arguments nothing is invoked, but both hosts still start and shut down.
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        private static void Print(string label, Func<JsonElement> call)
        {
            try
            {
                Console.WriteLine(label + ": " + call().GetRawText());
            }
            catch (IpcException exception)
            {
                Console.WriteLine(label + ": " + exception.Message);
            }
        }
    }
}

// Stand-in for the real worker executable, which this repository does not hold: it serves the
// launcher's pipe with the library's own classes and answers "ping", the one method the library
// calls. It runs no Python.
using System;
using System.IO.Pipes;
using System.Threading;
using Tunny.Core.Ipc;

namespace Worker
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int pipeIndex = Array.IndexOf(args, "--pipe");
            if (pipeIndex < 0 || pipeIndex + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: Worker --pipe NAME [--duplex]");
                return 2;
            }

            string pipeName = args[pipeIndex + 1];
            if (Array.IndexOf(args, "--duplex") < 0)
            {
                new NamedPipeRpcServer(pipeName, Dispatch).Run(CancellationToken.None);
                return 0;
            }

            using (var server = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous))
            using (var hostGone = new ManualResetEventSlim())
            {
                server.WaitForConnection();
                new DuplexRpcChannel(server, Dispatch, exception => hostGone.Set());
                hostGone.Wait();
            }
            return 0;
        }

        private static RpcResponse Dispatch(RpcRequest request)
        {
            if (request.Method == "ping")
                return RpcResponse.Success(true);
            return RpcResponse.Fail($"Unknown method '{request.Method}'.");
        }
    }
}

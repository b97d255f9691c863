/*
 * Starts the worker executable for the simpler request-response mode and pairs it with a blocking
 * NamedPipeRpcClient. WorkerProcessLauncher, which DuplexWorkerProcess also uses, picks a fresh
 * pipe name, passes it on the command line and starts the process. Start then connects the client
 * to that name.
 */
using System;
using System.Diagnostics;
using System.IO;
using Tunny.Core.Util;

namespace Tunny.Core.Ipc
{
    public sealed class WorkerProcess : IDisposable
    {
        private const int ConnectTimeoutMilliseconds = 30000;

        private Process _process;
        private NamedPipeRpcClient _client;

        public NamedPipeRpcClient Client
        {
            get { return _client; }
        }

        public bool IsRunning
        {
            get { return _process != null && !_process.HasExited; }
        }

        public void Start()
        {
            _process = WorkerProcessLauncher.Start(null, out string pipeName);

            _client = new NamedPipeRpcClient(pipeName);
            // Blocks for up to 30 seconds while the worker opens its pipe; if that fails, the
            // started process stays in _process until Dispose.
            _client.Connect(ConnectTimeoutMilliseconds);
        }

        public void Dispose()
        {
            // The client is closed before the kill; errors from the kill are ignored, and the
            // process is disposed regardless.
            _client?.Dispose();

            try
            {
                if (_process != null && !_process.HasExited)
                    _process.Kill();
            }
            catch (Exception)
            {
                // Best-effort shutdown; the process may already be gone.
            }
            finally
            {
                _process?.Dispose();
            }
        }
    }

    internal static class WorkerProcessLauncher
    {
        public static Process Start(string extraArguments, out string pipeName)
        {
            if (!File.Exists(TEnvVariables.WorkerPath))
            {
                throw new FileNotFoundException(
                    "Tunny worker executable was not found.",
                    TEnvVariables.WorkerPath);
            }

            // The "N" format gives 32 hex digits with no hyphens; for the duplex worker the
            // arguments become "--pipe tunny-worker-<32 hex digits> --duplex".
            pipeName = "tunny-worker-" + Guid.NewGuid().ToString("N");
            string arguments = "--pipe " + pipeName;
            if (!string.IsNullOrEmpty(extraArguments))
                arguments += " " + extraArguments;

            var startInfo = new ProcessStartInfo
            {
                FileName = TEnvVariables.WorkerPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(
                    TEnvVariables.WorkerPath),
            };
            // EnvironmentVariables starts as a copy of this process's environment, so these
            // settings affect only the child.
            ApplyPythonEnvironment(startInfo);

            return Process.Start(startInfo);
        }

        private static void ApplyPythonEnvironment(ProcessStartInfo startInfo)
        {
            startInfo.EnvironmentVariables["PYTHONNET_PYDLL"] =
                TEnvVariables.PythonDllPath;
            startInfo.EnvironmentVariables["GIT_PYTHON_REFRESH"] = "quiet";
        }
    }
}

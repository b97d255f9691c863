using System;

namespace Tunny.Core.Util
{
    /// <summary>
    /// Launcher settings, read from the environment on each access; null when unset.
    /// </summary>
    internal static class TEnvVariables
    {
        public static string WorkerPath
        {
            get { return Environment.GetEnvironmentVariable("WORKER_PATH"); }
        }

        public static string PythonDllPath
        {
            get { return Environment.GetEnvironmentVariable("PYTHON_DLL_PATH"); }
        }
    }
}

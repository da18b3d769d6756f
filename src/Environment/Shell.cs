/*
 * Runs an external program, waits for it to exit and returns its standard output as text. Anything
 * it writes to standard error is logged as a warning rather than thrown, and the exit code is not
 * checked. The one-argument overload passes no arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using OpenSplash.Configuration;
using OpenSplash.Logging;
using OpenSplash.Utils;
using OpenSplash.ServiceStack;

namespace OpenSplash.Environment
{
    public static class Shell
    {
        private readonly static ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string RunShellCommand(string filename)
        {
            return RunShellCommand(filename, string.Empty);
        }

        public static string RunShellCommand(string filename, string arguments)
        {
            string output, error;

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = filename;

            if (arguments != string.Empty)
            {
                info.Arguments = arguments;
            }

            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // .NET allows stream redirection only when UseShellExecute is false.
            info.UseShellExecute = false;

            Process process = null;
            StreamReader outputReader = null;
            StreamReader errorReader = null;

            try
            {
                // If the start fails, the exception reaches the caller after the finally block,
                // which skips whatever is still null.
                process = Process.Start(info);

                outputReader = process.StandardOutput;
                errorReader = process.StandardError;

                // Both streams are read while the child runs, so neither pipe fills and blocks it.
                var errorRead = errorReader.ReadToEndAsync();
                output = outputReader.ReadToEnd();
                error = errorRead.Result;

                // Waiting only after both streams reach their end means the full output has been
                // read before exit is confirmed.
                process.WaitForExit();
            }

            finally
            {
                if (process != null)
                {
                    process.Close();
                }

                if (outputReader != null)
                {
                    outputReader.Dispose();
                }

                if (errorReader != null)
                {
                    errorReader.Dispose();
                }
            }

            // Error text made only of whitespace is ignored; the output is returned either way.
            if (error.Trim().Length > 0)
            {
                logger.WarnFormat("Error output while running shell command {0} : {1}", filename, error);
            }

            return output;
        }

    }
}

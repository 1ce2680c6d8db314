/*
 * Sends kernel messages and exceptions to the NLog logger named TORBETOR.SDK.Kernel.
 */
using System;
using NLog;

namespace TORBETOR.SDK.Kernel
{
    public static class Logs
    {
        private static readonly Logger Logger = LogManager.GetLogger("TORBETOR.SDK.Kernel");

        public static void LogDebugWrite(LogLevel level, string message, params string[] details)
        {
            // Details are joined with single spaces: message a with details b and c logs a b c.
            Logger.Log(level, details.Length == 0 ? message : message + " " + string.Join(" ", details));
        }

        public static void LogExceptionEventViewer(Exception exception)
        {
            Logger.Error(exception, exception.Message);
        }
    }
}

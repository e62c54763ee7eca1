/*
 * Hands each caller a TraceLogger named after the caller's declaring type. The three levels all
 * lead into one method that formats the message and writes it to Trace.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Valsalor.Library.Infrastructure.Logging
{
    /// <summary>
    /// Hands out loggers named after the calling class; each line goes to System.Diagnostics.Trace
    /// as level, class name, message and exception.
    /// </summary>
    internal static class LogManager
    {
        /// <summary>
        /// If this method were inlined, stack frame 1 would no longer be the method that asked for
        /// the logger.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetLogger()
        {
            // Frame 1 is the caller of GetLogger, so the full name of its declaring type becomes
            // the logger name.
            return new TraceLogger(new StackFrame(1, false).GetMethod().DeclaringType.FullName);
        }

        private class TraceLogger : ILogger
        {
            private readonly string name;

            public TraceLogger(string name)
            {
                this.name = name;
            }

            public void Trace(string message, params object[] args) => Write("TRACE", null, message, args);

            public void Debug(Exception exception, string message, params object[] args) => Write("DEBUG", exception, message, args);

            public void Warn(Exception exception, string message, params object[] args) => Write("WARN", exception, message, args);

            private void Write(string level, Exception exception, string message, object[] args)
            {
                // The message is a composite format string, so braces in it are read as
                // placeholders for args.
                string line = $"{level} {this.name}: {string.Format(message, args)}";
                // When there is an exception, it goes on its own line after the message.
                System.Diagnostics.Trace.WriteLine(exception == null ? line : line + Environment.NewLine + exception);
            }
        }
    }
}

/*
 * Declares the three levels the library logs at; each takes a composite format message with its
 * arguments.
 */
using System;

namespace Valsalor.Library.Infrastructure.Logging
{
    internal interface ILogger
    {
        void Trace(string message, params object[] args);

        void Debug(Exception exception, string message, params object[] args);

        void Warn(Exception exception, string message, params object[] args);
    }
}

/*
 * Extension methods on iPrintClient that format a message with string.Format and pass it to
 * logMessage at a fixed level. The exception overloads log the message, a colon and
 * ExceptionHandler.errorMessage(ex).
 */
using System;

using DallaNo.Interop;

namespace DallaNo.Print
{
    static class PrintClientExt
    {
        /// <summary>
        /// The message is a format string, so any literal brace in it must be doubled.
        /// </summary>
        static void msg(this iPrintClient client, eLogLevel lvl, string message, params object[] args)
        {
            client.logMessage(lvl, string.Format(message, args));
        }

        public static void Debug(this iPrintClient client, string message, params object[] args)
        {
            client.msg(eLogLevel.Debug, message, args);
        }

        public static void Info(this iPrintClient client, string message, params object[] args)
        {
            client.msg(eLogLevel.Info, message, args);
        }

        public static void Warning(this iPrintClient client, string message, params object[] args)
        {
            client.msg(eLogLevel.Warning, message, args);
        }

        public static void Warning(this iPrintClient client, Exception ex, string message)
        {
            // Here the message is an argument, not the format, so braces in it need no escaping.
            client.msg(eLogLevel.Warning, "{0}: {1}",  message, ExceptionHandler.errorMessage(ex));
        }

        public static void Error(this iPrintClient client, Exception ex, string message)
        {
            client.msg(eLogLevel.Error, "{0}: {1}", message, ExceptionHandler.errorMessage(ex));
        }
    }
}

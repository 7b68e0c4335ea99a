/*
 * Static logging front end that formats messages with string.Format and forwards them, tagged as
 * managed-code messages, to one shared DefaultLogger. The exception forms add the text from
 * ExceptionHandler.errorMessage.
 */
using System;
using System.Diagnostics;
using DallaNo.Interop;

namespace DallaNo
{
	static class Logger
	{
		public static readonly DefaultLogger instance = new DefaultLogger();

		static void Message(eLogLevel level, eSourceFilter filter, string message, params object[] args)
		{
			// Messages above the logger's current level are dropped here, before string.Format
			// runs, so a suppressed message costs no formatting.
			if( level > instance.level )
				return;
			instance.logMessage(level, eSourceComponent.Managed, filter, string.Format(message, args));
		}

		public static void Error(string message, params object[] args)
		{
			Message(eLogLevel.Error, eSourceFilter.Default, message, args);
		}
		public static void Warning(string message, params object[] args)
		{
			Message(eLogLevel.Warning, eSourceFilter.Default, message, args);
		}
		public static void Info(string message, params object[] args)
		{
			Message(eLogLevel.Info, eSourceFilter.Default, message, args);
		}
		public static void Info(eSourceFilter filter, string message, params object[] args)
		{
			Message(eLogLevel.Info, filter, message, args);
		}
		public static void Debug(string message, params object[] args)
		{
			Message(eLogLevel.Debug, eSourceFilter.Default, message, args);
		}
		public static void Developer(string message, params object[] args)
		{
			// Logged at Info level when CommandLine.developer is set, and at Debug level
			// otherwise.
			Message(CommandLine.developer ? eLogLevel.Info : eLogLevel.Debug, eSourceFilter.Default, message, args);
		}

		public static void logError(this Exception ex, string message)
		{
			// Errors also log the exception's full ToString text, with its stack trace, on a new
			// line. The warning and debug forms log only the short message.
			Message(eLogLevel.Error, eSourceFilter.Default, "{0}: {1}\n{2}", message, ExceptionHandler.errorMessage(ex), ex.ToString());
		}
		public static void logWarning(this Exception ex, string message)
		{
			Message(eLogLevel.Warning, eSourceFilter.Default, "{0}: {1}", message, ExceptionHandler.errorMessage(ex));
		}
		public static void logWarning(string message, params object[] args)
		{
			Message(eLogLevel.Warning, eSourceFilter.Default, message, args);
		}
		public static void logDebug(this Exception ex, string message)
		{
			Message(eLogLevel.Debug, eSourceFilter.Default, "{0}: {1}", message, ExceptionHandler.errorMessage(ex));
		}

		public static bool mouse
		{
			get
			{
				// True when the shared logger has the mouse-input filter enabled; callers can test
				// it before building mouse log text.
				return instance.hasFilter(eSourceFilter.MouseInput);
			}
		}
	}
}

/*
 * LogEntrtyVM prefixes each message with a wall-clock or elapsed time and chooses the row colours
 * by log level. LogVM keeps the entries in an observable collection. It can be fed from any thread
 * because additions are marshalled to the UI thread. It can copy every entry to the clipboard as
 * tab-separated text.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo.ViewModels
{
	public class LogEntrtyVM
	{
		private readonly eLogLevel level;
		public string message { get; private set; }

		public static void ensureInitialized()
		{
		}

		/// <summary>
		/// Prefixes the current local wall-clock time followed by ": ".
		/// </summary>
		public LogEntrtyVM(eLogLevel level, string message)
		{
			this.level = level;
			this.message = DateTime.Now.ToLongTimeString() + ": " + message;
		}

		/// <summary>
		/// Splits at the first ": ", which is the separator the constructors add; e.g. "12:30:01:
		/// Homed" becomes "12:30:01", the level and "Homed" separated by tabs.
		/// </summary>
		public void printTabSeparated(StringBuilder sb)
		{
			var i = message.IndexOf(": ");
			sb.Append(message.Substring(0, i));
			sb.Append('\t');
			sb.Append(level.ToString());
			sb.Append('\t');
			sb.Append(message.Substring(i + 2));
			sb.AppendLine();
		}

		/// <summary>
		/// Elapsed-time prefix: under an hour 2 min 5.3 s gives "2:05.300", otherwise 1 h 2 min 3 s
		/// gives "1:02:03".
		/// </summary>
		public LogEntrtyVM(eLogLevel level, TimeSpan ts, string message)
		{
			this.level = level;
			string tss;
			if (ts.TotalMinutes < 60)
				tss = ts.ToString(@"%m\:ss\.fff");
			else
				tss = ts.ToString(@"%h\:mm\:ss");

			this.message = tss + ": " + message;
		}

		private static readonly Brush fgDebug = new SolidColorBrush(Color.FromRgb(136, 136, 136));
		private static readonly Brush bgInfo = new SolidColorBrush(Color.FromRgb(136, 255, 136));
		private static readonly Brush bgError = new SolidColorBrush(Color.FromRgb(255, 136, 136));
		private static readonly Brush bgWarning = new SolidColorBrush(Color.FromRgb(255, 255, 204));

		public Brush foreground
		{
			get
			{
				if (level == eLogLevel.Debug)
					return fgDebug;
				return Brushes.Black;
			}
		}

		public Brush background
		{
			get
			{
				switch (level)
				{
					case eLogLevel.Error:
						return bgError;
					case eLogLevel.Warning:
						return bgWarning;
					case eLogLevel.Info:
						return bgInfo;
					default:
						return Brushes.White;
				}
			}
		}
    }

	public class LogVM
	{
		public ObservableCollection<LogEntrtyVM> entries { get; private set; } = new ObservableCollection<LogEntrtyVM>();

		public LogVM()
		{
			LogEntrtyVM.ensureInitialized();

			if (Caliburn.Micro.Execute.InDesignMode)
			{
				entries.Add(new LogEntrtyVM(eLogLevel.Error, "Error"));
				entries.Add(new LogEntrtyVM(eLogLevel.Warning, "Warn"));
				entries.Add(new LogEntrtyVM(eLogLevel.Info, "Info"));
				entries.Add(new LogEntrtyVM(eLogLevel.Debug, "Debug"));
			}
		}

		/// <summary>
		/// The timestamp is taken on the caller's thread, but the add runs on the UI thread because
		/// the collection is bound to the view.
		/// </summary>
		public void append(eLogLevel level, string message)
		{
			var le = new LogEntrtyVM(level, message);
			Caliburn.Micro.Execute.BeginOnUIThread(() => entries.Add(le));
		}

		public void actCopy()
		{
			var sb = new StringBuilder();
			foreach (var e in entries)
				e.printTabSeparated(sb);
			Clipboard.SetText(sb.ToString());
		}
	}
}

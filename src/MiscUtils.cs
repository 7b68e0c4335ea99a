/*
 * Gathers extension and static helpers used across the program: string and array checks,
 * formatting, rounding, brush and colour parsing, GUI-thread dispatching, message boxes, visual
 * tree search, version queries, resource loading and message lookup by id. The thread and dialog
 * helpers all go through Application.Current's dispatcher, so they need the WPF application to
 * exist. Message boxes find their owner window from a view model through findWindow, which moves
 * to the GUI thread when needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using DallaNo.Interop;

namespace DallaNo
{
	static class MiscUtils
	{
		// Text and collections
		public static bool isEmpty(this string s) { return string.IsNullOrEmpty(s); }
		/// <summary>
		/// A null array counts as empty, so notEmpty is false for it.
		/// </summary>
		public static bool isEmpty<T>(this T[] arr) { return arr == null || arr.Length == 0; }
		public static bool notEmpty(this string s) { return !string.IsNullOrEmpty(s); }
		public static bool notEmpty<T>(this T[] arr) { return !isEmpty(arr); }
		/// <summary>
		/// The comparison is ordinal and case-insensitive, so "Developer" equals "developer", and
		/// two nulls are equal.
		/// </summary>
		public static bool isEqual(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
		public static bool notEqual(string a, string b) { return !isEqual(a, b); }
		public static string formatWith(this string fmt, params object[] args) { return string.Format(fmt, args); }
		/// <summary>
		/// 1 gives "1 file", while 0 and 2 give "0 files" and "2 files"; the plural only adds an s.
		/// </summary>
		public static string pluralString(this int n, string what) { return n == 1 ? "1 " + what : n + " " + what + "s"; }
		public static string capitalize(string s) { return s.isEmpty() ? s : char.ToUpper(s[0]) + s.Substring(1); }
		public static string toHex(byte[] bytes) { return BitConverter.ToString(bytes); }
		/// <summary>
		/// The format is "0." followed by one hash per decimal, so print(3.14159, 2) gives "3.14"
		/// and print(2, 2) gives "2", using the current culture's separator.
		/// </summary>
		public static string print(double val, int decimals) { return val.ToString("0." + new string('#', decimals)); }
		public static StringBuilder appendLine(this StringBuilder sb, string fmt, params object[] args) { return sb.AppendFormat(fmt, args).AppendLine(); }
		public static int findIndex<T>(T[] arr, Func<T, bool> pred) { return Array.FindIndex(arr, x => pred(x)); }
		/// <summary>
		/// Enum.GetValues returns the values sorted by their underlying value, not in declaration
		/// order.
		/// </summary>
		public static T[] enumValues<T>() where T : struct, Enum { return (T[])Enum.GetValues(typeof(T)); }
		public static string getAttributeDescription(Enum e)
		{
			// GetField is null for a value that names no single member, such as combined flags,
			// and then ToString is used.
			var attr = e.GetType().GetField(e.ToString())?.GetCustomAttribute<DescriptionAttribute>();
			return attr?.Description ?? e.ToString();
		}

		// Numbers and drawing
		public static int roundToInt(this double v) { return (int)Math.Round(v); }
		public static double clamp(double v, double min, double max) { return Math.Min(Math.Max(v, min), max); }
		public static double RoundToSignificantDigits(double d, int digits)
		{
			// Log10 of zero is negative infinity, so zero returns before any scaling.
			if (d == 0)
				return 0;
			// For 1234.5 and 2 digits: floor(log10) is 3, so scale is 10^4; 0.12345 rounds to
			// 0.12, and the result is 1200.
			double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
			return scale * Math.Round(d / scale, digits);
		}
		public static Visibility visible(this bool v) { return v ? Visibility.Visible : Visibility.Collapsed; }
		/// <summary>
		/// 0x336699 gives red 0x33, green 0x66 and blue 0x99; the byte casts drop any bits above
		/// the low 24.
		/// </summary>
		public static SolidColorBrush brush(int rgb) { return new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)); }
		public static Color parseColor(this string s) { return (Color)ColorConverter.ConvertFromString(s); }
		public static SolidColorBrush parseBrush(this string s) { return new SolidColorBrush(s.parseColor()); }

		// Threads, windows and dialogs
		static Dispatcher guiDispatcher { get { return Application.Current.Dispatcher; } }
		public static bool isMainThread { get { return guiDispatcher.CheckAccess(); } }
		public static void onMainThread(Action act)
		{
			// On the GUI thread, act runs before this returns; on any other thread it is queued,
			// and this returns at once.
			if (isMainThread)
				act();
			else
				guiDispatcher.BeginInvoke(act);
		}
		/// <summary>
		/// The call is always queued, even when made on the GUI thread.
		/// </summary>
		public static Task<T> OnGuiThread<T>(Func<T> f) { return guiDispatcher.InvokeAsync(f).Task; }
		/// <summary>
		/// Like Dispatcher.Yield, but also usable on a thread without a dispatcher: the GUI one is
		/// waited for then.
		/// </summary>
		public static DispatcherOperation YieldEx(DispatcherPriority priority)
		{
			// A thread without a dispatcher gets null from FromThread, so an empty operation on
			// the GUI dispatcher is awaited instead.
			return (Dispatcher.FromThread(Thread.CurrentThread) ?? guiDispatcher).InvokeAsync(() => { }, priority);
		}
		public static void IgnoreExceptions(this Task task)
		{
			// OnlyOnFaulted guarantees that t.Exception is set, and reading it marks the exception
			// as observed.
			task.ContinueWith(t => t.Exception.logDebug("Ignored"), TaskContinuationOptions.OnlyOnFaulted);
		}
		public static bool isShiftDown() { return ShiftKeyState.isDown(); }

		/// <summary>
		/// The window whose DataContext is vm, else the main window.
		/// </summary>
		public static Window findWindow(object vm)
		{
			// Invoke blocks the caller until the GUI thread has finished the search.
			if (!isMainThread)
				return guiDispatcher.Invoke(() => findWindow(vm));
			// DataContext is compared by reference, so a null vm matches the first window that has
			// no DataContext.
			return Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == vm) ?? Application.Current.MainWindow;
		}
		public static MessageBoxResult showMessageBox(object owner, string text, string title, MessageBoxButton buttons, MessageBoxImage image)
		{
			return MessageBox.Show(findWindow(owner), text, title, buttons, image);
		}
		public static void showError(object owner, string msg, string title, MessageBoxImage image = MessageBoxImage.Error)
		{
			showMessageBox(owner, msg, title, MessageBoxButton.OK, image);
		}
		public static void showError(object owner, Exception ex, string title = "operation failed")
		{
			showError(owner, ExceptionHandler.errorMessage(ex), title);
		}
		public static MessageBoxResult showConfirmation(object owner, string text, MessageBoxButton buttons, MessageBoxImage image)
		{
			return showMessageBox(owner, text, "confirmation", buttons, image);
		}
		// No DependencyObject constraint on T: the loader would then need WPF as soon as MiscUtils is
		// used, even where no WPF member is called.
		public static IEnumerable<T> visualChildren<T>(this DependencyObject obj)
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				var child = VisualTreeHelper.GetChild(obj, i);
				// A match's own children are still searched, so nested matches are all yielded,
				// each parent before its children.
				if (child is T t)
					yield return t;
				foreach (var c in child.visualChildren<T>())
					yield return c;
			}
		}
		public static void bindPropertyTo(DependencyObject target, DependencyProperty targetProp, object source, DependencyProperty sourceProp)
		{
			// The path is the source dependency property itself, and the binding uses the target
			// property's default mode.
			BindingOperations.SetBinding(target, targetProp, new Binding { Source = source, Path = new PropertyPath(sourceProp) });
		}

		// Application and interop
		public static Version appVersion() { return typeof(MiscUtils).Assembly.GetName().Version; }
		public static string appVersionString() { return appVersion().ToString(); }
		/// <summary>
		/// A beta build says so in its informational version, such as "2.1.0-beta".
		/// </summary>
		public static bool isBetaVersion()
		{
			var v = typeof(MiscUtils).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
			// The check ignores case, so "2.1.0-Beta" also counts.
			return v != null && v.Contains("beta", StringComparison.OrdinalIgnoreCase);
		}
		public static string getExeDir() { return AppContext.BaseDirectory; }
		/// <summary>
		/// The stream wraps buff without copying it and cannot be written to.
		/// </summary>
		public static Stream readStream(this byte[] buff) { return new MemoryStream(buff, false); }
		public static IntPtr getUnknownPointer(object obj) { return Interop.Utils.getUnknownPointer(obj); }

		public static void loadBaseModelResource(iWELLEVIOApp app, string name)
		{
			// A name missing from the assembly gives a null stream, which GZipStream refuses with
			// an exception. The streams are closed in reverse order.
			using (var res = typeof(MiscUtils).Assembly.GetManifestResourceStream(name))
			using (var gz = new GZipStream(res, CompressionMode.Decompress))
			using (var stm = new StreamForRead(gz))
				app.loadBaseModelImpl(stm).thr();
		}
		/// <summary>
		/// A new instance of the message class, named in XDataFromServer's XmlInclude list, whose ID is id.
		/// </summary>
		public static bool tryGetXDataInstance(UInt16 id, out XDataFromServer data)
		{
			// Only types listed by XmlInclude on XDataFromServer are considered. For id 8, the
			// result is the listed subclass whose ID is 8, or the first such class if several
			// match.
			var type = typeof(XDataFromServer).GetCustomAttributes<System.Xml.Serialization.XmlIncludeAttribute>()
				.Select(a => a.Type)
				.FirstOrDefault(t => t.IsSubclassOf(typeof(XDataFromServer)) && t.GetField("ID")?.GetValue(null) is UInt16 v && v == id);
			// Activator needs a public parameterless constructor on the type that was found.
			data = type == null ? null : (XDataFromServer)Activator.CreateInstance(type);
			return data != null;
		}
	}
}

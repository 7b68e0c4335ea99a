using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace DallaNo
{
	static class ClipboardEx
	{
		[DllImport("user32.dll", SetLastError = true)]
		static extern IntPtr GetOpenClipboardWindow();

		[DllImport("user32.dll", SetLastError = true)]
		static extern int GetWindowText( int hwnd, StringBuilder text, int count );

		public static void SetSingleFile( string file )
		{
			try
			{
				var fileDropCopy = new[] { file };
				var dataCopy = new System.Windows.DataObject();
				dataCopy.SetData(System.Windows.DataFormats.FileDrop, fileDropCopy);
				// true keeps the data on the clipboard after this process exits.
				System.Windows.Clipboard.SetDataObject(dataCopy, true);
			}
			catch (Exception e)
			{
				// The failure message adds the title of the window holding the clipboard open, the
				// usual cause of a failed set.
				var msg = new StringBuilder();
				msg.AppendLine(ExceptionHandler.errorMessage(e));
				msg.Append("The problem:");
				msg.Append(getOpenClipboardWindowText());
				throw new ApplicationException(msg.ToString());
			}
		}

		static string getOpenClipboardWindowText()
		{
			var hwnd = GetOpenClipboardWindow();	// http://stackoverflow.com/questions/2213684/how-can-i-identify-the-owner-of-the-clipboard
			// Capacity is one more than the count passed. With no window holding the clipboard
			// open, the text is empty.
			var sb = new StringBuilder(501);
			GetWindowText(hwnd.ToInt32(), sb, 500);
			return sb.ToString();
		}
	}

	/// <summary>
	/// http://www.codeproject.com/Articles/2350/Dynamic-Clipboard-Watcher-in-C
	/// </summary>
	public static class ClipboardMonitor
	{
		/// <summary>
		/// Names are used as clipboard format strings. ClipChanged reports the first one present in
		/// this order, so earlier entries win when several are on the clipboard.
		/// </summary>
		public enum ClipboardFormat : byte
		{
			/// <summary>An ASCII text format</summary>
			Text = 0,
			/// <summary>A Unicode text format</summary>
			UnicodeText = 1,
			/// <summary>A CF_DIB (device-independent bitmap) format</summary>
			Dib = 2,
			/// <summary>A Windows bitmap format</summary>
			Bitmap = 3,
			/// <summary>An enhanced metafile format</summary>
			EnhancedMetafile = 4,
			/// <summary>A metafile-picture format</summary>
			MetafilePict = 5,
			/// <summary>A symbolic-link format</summary>
			SymbolicLink = 6,
			/// <summary>A DIF (data interchange format) format</summary>
			Dif = 7,
			/// <summary>A tagged-image-file format</summary>
			Tiff = 8,
			/// <summary>The OEM text format</summary>
			OemText = 9,
			/// <summary>A palette format</summary>
			Palette = 10,
			/// <summary>A pen data format</summary>
			PenData = 11,
			/// <summary>A RIFF audio format</summary>
			Riff = 12,
			/// <summary>A wave audio format</summary>
			WaveAudio = 13,
			/// <summary>A list of files.</summary>
			FileDrop = 14,
			/// <summary>CF_LOCALE</summary>
			Locale = 15,
			/// <summary>HTML (HyperText Markup Language)</summary>
			Html = 16,
			/// <summary>A rich text format (RTF)</summary>
			Rtf = 17,
			/// <summary>A comma-separated value format</summary>
			CommaSeparatedValue = 18,
			StringFormat = 19,
			Serializable = 20
		}

		public delegate void OnClipboardChangeEventHandler( ClipboardFormat format, object data );

		#region Event handling

		static public event OnClipboardChangeEventHandler OnClipboardChange;
		static public event System.Action OnDisplayChange;

		#endregion

		#region Public methods

		/// <summary>
		/// Handlers run on the UI thread, not the watcher thread. The form is created
		/// asynchronously, so mInstance may still be null right after Start, and each call adds
		/// another forwarding handler.
		/// </summary>
		static public void Start()
		{
			ClipboardWatcher.Start();
			ClipboardWatcher.OnClipboardChange += ( format, data ) => {
				// The event is read when it fires, so subscribers added after Start are still
				// reached.
				var eh = OnClipboardChange;
				if (eh != null)
					Execute.BeginOnUIThread(delegate { eh(format, data); });
			};
			ClipboardWatcher.OnDisplayChange += delegate {
				var eh = OnDisplayChange;
				if (eh != null)
					Execute.BeginOnUIThread(eh);
			};
		}
		static public void Stop()
		{
			OnClipboardChange = null;
			ClipboardWatcher.Stop();
		}

		/// <summary>
		/// Throws at once if the watcher is missing. Otherwise the clipboard is read on the
		/// watcher's STA thread, and the task completes there.
		/// </summary>
		static public Task<IEnumerable<string>> getFiles()
		{
			var watcher = ClipboardWatcher.mInstance;
			if (null == watcher)
				throw new ApplicationException("Clipboard monitor was not started");

			var tcs = new TaskCompletionSource<IEnumerable<string>>();
			watcher.BeginInvoke((System.Action)(delegate { 
				try { tcs.SetResult(getFilesImpl()); }
				catch (Exception ex) { tcs.SetException(ex); }
			}));
			return tcs.Task;
		}
		
		/// <summary>
		/// Lazy: the reader is disposed only when enumeration ends.
		/// </summary>
		private static IEnumerable<string> readLines(string txt)
		{
			using (var reader = new StringReader(txt))
			{
				string line;
				while (null != (line = reader.ReadLine()))
					yield return line;
			}
		}

		/// <summary>
		/// A file drop list wins. Otherwise each text line is taken as a path, and an empty
		/// clipboard gives no items.
		/// </summary>
		static IEnumerable<string> getFilesImpl()
		{
			if (System.Windows.Forms.Clipboard.ContainsFileDropList())
				return System.Windows.Forms.Clipboard.GetFileDropList().OfType<string>();
			if (System.Windows.Forms.Clipboard.ContainsText())
				return readLines(System.Windows.Forms.Clipboard.GetText());

			return Enumerable.Empty<string>();
		}

		/// <summary>
		/// Runs on the watcher thread with notifications off, so this app's own copy does not raise
		/// OnClipboardChange.
		/// </summary>
		static public Task setSingleFile( string fullPath )
		{
			var watcher = ClipboardWatcher.mInstance;
			if (null == watcher)
				throw new ApplicationException("Clipboard monitor was not started");

			var tcs = new TaskCompletionSource<bool>();
			watcher.BeginInvoke((System.Action)delegate {
				try
				{
					using (watcher.disableNotifications())
					{
						ClipboardEx.SetSingleFile(fullPath);
					}
					tcs.SetResult(true);
				}
				catch (Exception ex) { tcs.SetException(ex); }
			});

			return tcs.Task;
		}

		#endregion

		#region Clipboard Watcher

		/// <summary>
		/// Implements a form that stays in the background and
		/// monitors changes to the Clipboard.
		/// Exposes this through a static event that is raised
		/// in the thread of the main windows.
		/// </summary>
		class ClipboardWatcher : Form
		{
			/// <summary>
			/// Kept in declaration order, which sets the format priority in ClipChanged.
			/// </summary>
			static string[] formats = Enum.GetNames(typeof(ClipboardFormat));

			// static instance of this form
			static public ClipboardWatcher mInstance;

			// needed to dispose this form
			static IntPtr nextClipboardViewer;

			[DllImport("User32.dll", CharSet = CharSet.Auto)]
			public static extern IntPtr SetClipboardViewer( IntPtr hWndNewViewer );

			[DllImport("User32.dll", CharSet = CharSet.Auto)]
			public static extern bool ChangeClipboardChain( IntPtr hWndRemove, IntPtr hWndNewNext );

			[DllImport("user32.dll", CharSet = CharSet.Auto)]
			public static extern int SendMessage( IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam );

			/// <summary>
			/// defines the signature of the delegate method
			/// that will be invoked in case of a clipboard event
			/// </summary>
			public delegate void OnClipboardChangeEventHandler( ClipboardFormat format, object data );

			/// <summary>
			/// called when the content of the clipboard changes
			/// </summary>
			static public event OnClipboardChangeEventHandler OnClipboardChange;
			static public event System.Action OnDisplayChange;

			// start listening
			static public void Start()
			{
				if (null != mInstance)
					return;

				// Own STA thread and message loop, needed for clipboard access. It is a foreground
				// thread, so it keeps the process alive until Stop closes the form.
				var t = new Thread(threadMain);
				t.Name = "ClipboardMonitorThread";
				t.SetApartmentState(ApartmentState.STA);
				t.Start();
			}

			static void threadMain( object obj )
			{
				System.Windows.Forms.Application.Run(new ClipboardWatcher());
			}

			// stop listening (dispose form)
			static public void Stop()
			{
				if (null == mInstance)
					return;

				// Leaves the viewer chain on the form's own thread before closing, so the rest of
				// the chain stays linked.
				mInstance.Invoke((System.Windows.Forms.MethodInvoker)delegate
				{
					// restore chain viewer
					ChangeClipboardChain(mInstance.Handle, nextClipboardViewer);
				});
				mInstance.Invoke((System.Windows.Forms.MethodInvoker)mInstance.Close);

				mInstance.Dispose();

				mInstance = null;
			}
			// on load: (hide this window)
			protected override void SetVisibleCore( bool value )
			{
				// first time creation of handler
				CreateHandle();
				
				// static for disposing in static method :(
				mInstance = this;

				// The handle is created first because registration needs it. The previous first
				// viewer becomes this window's successor.
				nextClipboardViewer = SetClipboardViewer(mInstance.Handle);

				// Always false, so the form never appears while Application.Run still pumps its
				// messages.
				base.SetVisibleCore(false);
			}

			bool notificationsEnabled = true;

			/// <summary>
			/// Only touched on the watcher thread, hence a plain field. Not nestable: the first
			/// handle disposed turns notifications back on.
			/// </summary>
			public IDisposable disableNotifications()
			{
				notificationsEnabled = false;
				return new ActionOnDispose(delegate {
					notificationsEnabled = true;
				});
			}

			protected override void WndProc( ref System.Windows.Forms.Message m )
			{
				const int WM_DRAWCLIPBOARD		= 0x0308;
				const int WM_CHANGECBCHAIN		= 0x030D;
				const int WM_DISPLAYCHANGE		= 0x007E;
				const int WM_DEVICECHANGE		= 0x0219;
				// defined in winuser.h
				switch (m.Msg)
				{
					// Exceptions are caught, and the message is forwarded even when notifications
					// are off, so later viewers never miss a change.
					case WM_DRAWCLIPBOARD:
						if (notificationsEnabled) {
							try {
								ClipChanged();
							}
							catch (Exception ex) {
								Logger.logWarning(ex, "ClipboardMonitor failed");
							}
						}
						SendMessage(nextClipboardViewer, m.Msg, m.WParam, m.LParam);
						// Handled chain messages skip base.WndProc.
						return;

					// If our successor leaves, link to its successor. Otherwise pass the notice
					// down the chain.
					case WM_CHANGECBCHAIN:
						if (m.WParam == nextClipboardViewer)
							nextClipboardViewer = m.LParam;
						else
							SendMessage(nextClipboardViewer, m.Msg, m.WParam, m.LParam);
						return; 

				    // Raised on the watcher thread. Start marshals it to the UI thread.
				    case WM_DISPLAYCHANGE:
				        var eh = OnDisplayChange;
						if (eh != null)
							eh();
						break;
					// This hidden top-level window receives the device broadcasts, so port events
					// are dispatched from here.
					case WM_DEVICECHANGE:
						DeviceChange.onWmDevicechange(m.WParam, m.LParam);
						break;
				}

				base.WndProc (ref m);
			}

			void ClipChanged()
			{
				System.Windows.Forms.IDataObject iData = System.Windows.Forms.Clipboard.GetDataObject();
				ClipboardFormat? format = null;
				foreach (var each in formats)
				{
					if (iData.GetDataPresent(each))
					{
						format = (ClipboardFormat)Enum.Parse(typeof(ClipboardFormat), each);
						break;
					}
				}

				if (!format.HasValue)
					return;

				var data = iData.GetData(format.ToString());
				if (null == data || !format.HasValue)
					return;

				// Raised on the watcher thread.
				if (OnClipboardChange != null)
					OnClipboardChange(format.Value, data);
			}
		}

		#endregion
	}
}

/*
 * Main application window that hosts the render surface, routes menu shortcuts and dropped files
 * to the view model, and offers software update checks. The constructor picks a preferred display
 * from settings, but the move happens in OnSourceInitialized once a native handle exists. Closing
 * asks the main view model first and, once the window is closed, shuts down the whole application.
 * The nested WindowSizing helper hooks one window's message procedure to answer WM_GETMINMAXINFO,
 * so a maximized window fills the work area of its monitor, honours MinWidth and MinHeight in
 * device pixels and leaves a strip for an auto-hidden taskbar.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Caliburn.Micro;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;

namespace DallaNo.Views
{
	public partial class MainWindowView :
		WindowBase,
		iRenderWindow
	{
		/// <summary>
		/// Work area of the display named in settings; stays null when no display is set or that
		/// display is not connected.
		/// </summary>
		private readonly System.Drawing.Rectangle? initialRectangle;

		public MainWindowView() : base(Settings.instance.miscellaneous.alternativeMaximize)
		{
			{
				var display = Settings.instance.displays?.main;
				if(display != null)
				{
					// Each screen is matched by the name MonitorNames gives its device name,
					// compared with the stored setting.
					var names = new Print.Project.MonitorNames();
					var screen = System.Windows.Forms.Screen.AllScreens
						.FirstOrDefault(scr => names[scr.DeviceName] == display);
					
					if(screen == null)
						Logger.Warning("Unable to position the main window: preference say \"{0}\" but it's not connected.", display);
					else
					{
						initialRectangle = screen.WorkingArea;
						Logger.Info("Positioned main window on the display \"{0}\"", display);
					}
				}
			}
			
			InitializeComponent();

			// Registering as MainWindow with OnMainWindowClose ties the application's lifetime to
			// this window.
			Application.Current.MainWindow = this;
			Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
			
			setupChromeCommands();
			Utils.CompactPath.setup(mainMenu, 320);
			ShiftKeyState.setupShiftHandler(this);
			maximize();
		}

		/// <summary>
		/// The move needs a native window handle, which first exists here, so it cannot run in the
		/// constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			if(initialRectangle != null)
				MoveWnd.moveWithWinApi(this, initialRectangle.Value);
		}

		/// <summary>
		/// Assumes DataContext is a RenderWindowVM.
		/// </summary>
		private Interop.RenderView renderView => (DataContext as ViewModels.RenderWindowVM).renderView;

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Application.Current.Shutdown();
		}

		#region iRenderWindow interface

		D3DImage iRenderWindow.interopImage => interopImage;
		IntPtr iRenderWindow.hwnd => new System.Windows.Interop.WindowInteropHelper(this).Handle;
		FrameworkElement iRenderWindow.renderElement => host;

		#endregion

		/// <summary>
		/// ContentControl exposes no public content-changed event, so a
		/// DependencyPropertyDescriptor watches ContentProperty on ActiveItem instead.
		/// </summary>
		private void Grid_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			var dp_ContentChanged = System.ComponentModel.DependencyPropertyDescriptor
				.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));

			dp_ContentChanged.AddValueChanged(ActiveItem, ContentChangedHandler);
		}

		/// <summary>
		/// While ActiveItem shows content the main panel is disabled; once it empties, the panel is
		/// enabled again and keyboard focus returns to the render host.
		/// </summary>
		private void ContentChangedHandler(object sender, EventArgs eventArgs)
		{
			bool noContent = ActiveItem.Content == null;
			MainContentPanel.IsEnabled = noContent;
			if(noContent)
			{
				host.Focus();
			}

		}

		/// <summary>
		/// Handling the preview event lets menu key gestures fire before the focused control takes
		/// the key.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			MenuItemGestures.RaiseMenuItemClickOnKeyGesture(mainMenu, e);
		}

		/// <summary>
		/// Only file drops carrying at least one path are forwarded to the view model.
		/// </summary>
		private async void host_Drop(object sender, DragEventArgs e)
		{
			if(!e.Data.GetDataPresent(DataFormats.FileDrop))
				return;
			string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
			if(files == null || files.Length == 0)
				return;
			
			await (DataContext as ViewModels.MainWindowViewModel).handleDroppedFiles(files, true);
		}

		/// <summary>
		/// A silent check on load shows the update menu item only when a newer version exists,
		/// storing that version in Tag for menuUpdate_Click.
		/// </summary>
		private async void WindowBase_Loaded(object sender, RoutedEventArgs e)
		{
			PrimaryDisplay.maxOnPrimaryDisplay(this);

			var nv = await UpdateCheck.check(silent:true);
			if(nv == null)
			{
				menuUpdate.Visibility = Visibility.Collapsed;
			}
			else
			{
				menuUpdate.Header = $"Update available";
				menuUpdate.Tag = nv;
				menuUpdate.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// The explicit check reports both failure and the no-update case in message boxes; the
		/// using block restores the cursor even when the check throws.
		/// </summary>
		private async void menuCheckUpdates_Click(object sender, RoutedEventArgs e)
		{
			UpdateCheck.NewVersion nv = null;
			try
			{
				using(MouseCursor.wait())
					nv = await UpdateCheck.check(silent:false);
			}
			catch(Exception ex)
			{
				MessageBox.Show(this, "Unable to check for updates at the moment.\n"+ExceptionHandler.errorMessage(ex), "Software Update", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			if(nv == null)
			{
				MessageBox.Show(this, "No new version is available at the moment", "Software Update", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}
			
			doUpdate(nv);
		}

		private void doUpdate(UpdateCheck.NewVersion nv)
		{
			var choice = MessageBox.Show(this, UpdateCheck.upgradeMessageBox(nv), "Software Update", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
			if(choice != MessageBoxResult.Yes)
				return;
			// UseShellExecute lets the system open the update URL with its default handler.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(nv.updateUrl) { UseShellExecute = true });
		}

		private void menuUpdate_Click(object sender, RoutedEventArgs e)
		{
			var nv = (UpdateCheck.NewVersion)menuUpdate.Tag;
			doUpdate(nv);
		}

		/// <summary>
		/// Publishes only when keyboard focus enters this element, not when it leaves.
		/// </summary>
		private void keyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if((bool)e.NewValue == true)
				MainPanelLostFocus.publish();
		}

		/// <summary>
		/// Cancels closing unless the view model agrees; after a close, OnClosed shuts the
		/// application down.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			var vm = IoC.Get<ViewModels.MainWindowViewModel>();
			if(vm.shouldClose())
				base.OnClosing(e);
			else
				e.Cancel = true;
		}
	}

	namespace Helpers
	{
		/// <summary>
		/// Supports exactly one window, kept in hookedWindow; a second WindowInitialized call
		/// throws.
		/// </summary>
		internal static class WindowSizing
		{
			/// <summary>
			/// Win32
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct POINT
			{
				/// <summary>
				/// x coordinate of point.
				/// </summary>
				public int x;
				/// <summary>
				/// y coordinate of point.
				/// </summary>
				public int y;

				/// <summary>
				/// Construct a point of coordinates (x,y).
				/// </summary>
				public POINT(int x, int y)
				{
					this.x = x;
					this.y = y;
				}
			}

			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
			public class MONITORINFO
			{
				/// <summary>
				/// GetMonitorInfo requires cbSize to hold the marshalled size before the call.
				/// </summary>
				public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));

				public RECT rcMonitor = new RECT();

				public RECT rcWork = new RECT();

				public int dwFlags = 0;
			}

			public enum ABEdge
			{
				ABE_LEFT = 0,
				ABE_TOP = 1,
				ABE_RIGHT = 2,
				ABE_BOTTOM = 3
			}

			public enum ABMsg
			{
				ABM_NEW = 0,
				ABM_REMOVE = 1,
				ABM_QUERYPOS = 2,
				ABM_SETPOS = 3,
				ABM_GETSTATE = 4,
				ABM_GETTASKBARPOS = 5,
				ABM_ACTIVATE = 6,
				ABM_GETAUTOHIDEBAR = 7,
				ABM_SETAUTOHIDEBAR = 8,
				ABM_WINDOWPOSCHANGED = 9,
				ABM_SETSTATE = 10
			}

			public struct APPBARDATA
			{
				public int cbSize;
				public IntPtr hWnd;
				public int uCallbackMessage;
				public int uEdge;
				public RECT rc;
				public bool lParam;
			}

			public struct MINMAXINFO
			{
				public POINT ptReserved;
				public POINT ptMaxSize;
				public POINT ptMaxPosition;
				public POINT ptMinTrackSize;
				public POINT ptMaxTrackSize;
			};

			/// <summary>
			/// The RECT structure defines a rectangle by the coordinates of its upper-left and lower-right corners.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct RECT
			{
				/// <summary>
				/// x position of upper-left corner
				/// </summary>
				public int left;
				/// <summary>
				/// y position of upper-left corner
				/// </summary>
				public int top;
				/// <summary>
				/// x position of lower-right corner
				/// </summary>
				public int right;
				/// <summary>
				/// y position of lower-right corner
				/// </summary>
				public int bottom;
			}

			/// <summary>
			/// Makes MonitorFromWindow return the nearest monitor instead of none when the window
			/// lies on no monitor.
			/// </summary>
			private const int MONITOR_DEFAULTTONEAREST = 0x00000002;
			private const int WM_GETMINMAXINFO = 0x0024;
			private static Window hookedWindow = null;

			[DllImport("shell32", CallingConvention = CallingConvention.StdCall)]
			private static extern int SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

			[DllImport("user32", SetLastError = true)]
			private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

			[DllImport("user32")]
			internal static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

			[DllImport("user32")]
			internal static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);


			/// <summary>
			/// Changes mmi only when the taskbar is on the window's monitor and auto-hides; then
			/// the maximized area shrinks by 2 pixels on the taskbar's edge, also shifting the
			/// origin for left and top, so that strip stays uncovered.
			/// </summary>
			private static MINMAXINFO AdjustWorkingAreaForAutoHide(IntPtr monitorContainingApplication, MINMAXINFO mmi)
			{
				IntPtr hwnd = FindWindow("Shell_TrayWnd", null);
				IntPtr monitorWithTaskbarOnIt = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
				if(!monitorContainingApplication.Equals(monitorWithTaskbarOnIt))
					return mmi;

				APPBARDATA abd = new APPBARDATA();
				// SHAppBarMessage requires cbSize to be set before the call.
				abd.cbSize = Marshal.SizeOf(abd);
				abd.hWnd = hwnd;
				SHAppBarMessage((int)ABMsg.ABM_GETTASKBARPOS, ref abd);
				int uEdge = GetEdge(abd.rc);
				// Only the ABS_AUTOHIDE bit (1) counts; ABS_ALWAYSONTOP (2) says nothing of hiding.
				bool autohide = Convert.ToBoolean(SHAppBarMessage((int)ABMsg.ABM_GETSTATE, ref abd) & 1);
				if(!autohide)
					return mmi;

				switch(uEdge)
				{
					case (int)ABEdge.ABE_LEFT:
						mmi.ptMaxPosition.x += 2;
						mmi.ptMaxTrackSize.x -= 2;
						mmi.ptMaxSize.x -= 2;
						break;
					case (int)ABEdge.ABE_RIGHT:
						mmi.ptMaxSize.x -= 2;
						mmi.ptMaxTrackSize.x -= 2;
						break;
					case (int)ABEdge.ABE_TOP:
						mmi.ptMaxPosition.y += 2;
						mmi.ptMaxTrackSize.y -= 2;
						mmi.ptMaxSize.y -= 2;
						break;
					case (int)ABEdge.ABE_BOTTOM:
						mmi.ptMaxSize.y -= 2;
						mmi.ptMaxTrackSize.y -= 2;
						break;
					default:
						return mmi;
				}
				return mmi;
			}

			/// <summary>
			/// Infers the taskbar edge from its rectangle alone. Example: (left 0, top 0, right 60,
			/// bottom 1080) is tall at the origin, giving left; (0, 0, 1920, 40) gives top; (0,
			/// 1040, 1920, 1080) has top above left, giving bottom; (1880, 0, 1920, 1080) fails
			/// every test, giving right.
			/// </summary>
			private static int GetEdge(RECT rc)
			{
				int uEdge = -1;
				if(rc.top == rc.left && rc.bottom > rc.right)
					uEdge = (int)ABEdge.ABE_LEFT;
				else if(rc.top == rc.left && rc.bottom < rc.right)
					uEdge = (int)ABEdge.ABE_TOP;
				else if(rc.top > rc.left)
					uEdge = (int)ABEdge.ABE_BOTTOM;
				else
					uEdge = (int)ABEdge.ABE_RIGHT;

				return uEdge;
			}

			/// <summary>
			/// Hooks the window's message procedure to handle its maximized and minimum sizes
			/// </summary>        
			public static void WindowInitialized(Window window)
			{
				// Single window support
				if(hookedWindow != null)
					throw new ApplicationException("WindowSizing class only supports a single window");

				// The window handle must already exist, since the hook attaches to the HwndSource
				// found for it.
				hookedWindow = window;
				System.Windows.Interop.HwndSource source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(window).Handle);
				source.AddHook(WindowProc);
			}

			/// <summary>
			/// Runs hwnd hooks
			/// </summary>        
			private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
			{
				switch(msg)
				{
					case WM_GETMINMAXINFO:
						WmGetMinMaxInfo(hwnd, lParam);
						// Marking the message handled keeps later handling from overwriting the
						// values written back.
						handled = true;
						break;
				}

				return IntPtr.Zero;
			}

			/// <summary>
			/// Handles WM_GETMINMAXINFO for proper window sizing
			/// </summary>        
			private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
			{
				MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

				// Adjust the maximized size and position to fit the work area of the correct monitor

				IntPtr hwndMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

				if(hwndMonitor != IntPtr.Zero)
				{
					MONITORINFO monitorInfo = new MONITORINFO();
					GetMonitorInfo(hwndMonitor, monitorInfo);
					RECT rcWorkArea = monitorInfo.rcWork;
					RECT rcMonitorArea = monitorInfo.rcMonitor;
					// The maximized position is relative to the monitor's origin. Example: a
					// 60-pixel taskbar on the left of a monitor at 0 gives a work area starting at
					// 60, so x is 60 and the width is the monitor width minus 60.
					mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
					mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
					mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
					mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
					mmi.ptMaxTrackSize.x = mmi.ptMaxSize.x;
					mmi.ptMaxTrackSize.y = mmi.ptMaxSize.y;
					if(hookedWindow != null) //http://stackoverflow.com/questions/19865118/dpi-scaling-issue-with-setting-minheight-and-minwidth-in-wpf
					{
						// This is necessary to ensure that content resizes to the proper
						// bounds, but it's not quite perfect.  There's a noticeable jump
						// as it snaps to the proper size.
						var vector = new System.Windows.Vector(hookedWindow.MinWidth, hookedWindow.MinHeight);
						// TransformToDevice turns MinWidth and MinHeight from device-independent
						// units into pixels; at 150% scaling a MinWidth of 800 becomes 1200.
						var matrix = PresentationSource.FromVisual((System.Windows.Media.Visual)hookedWindow.Content).CompositionTarget.TransformToDevice;
						Vector deviceRelativeVector = matrix.Transform(vector);

						mmi.ptMinTrackSize.x = MiscUtils.roundToInt(deviceRelativeVector.X);
						mmi.ptMinTrackSize.y = MiscUtils.roundToInt(deviceRelativeVector.Y);
					}
					mmi = AdjustWorkingAreaForAutoHide(hwndMonitor, mmi);
				}
				// Copies the edited structure back into the buffer passed in lParam; when no
				// monitor was found it goes back unchanged.
				Marshal.StructureToPtr(mmi, lParam, true);
			}
		}
	}
}

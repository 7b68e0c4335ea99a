// Stands in for the taskbar part of the Windows API Code Pack, which is not served: the progress
// goes to the taskbar button of the main window through WPF's TaskbarItemInfo.
using System;
using System.Windows;
using System.Windows.Shell;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
	public class TaskbarManager
	{
		public static TaskbarManager Instance { get; } = new TaskbarManager();

		/// <summary>
		/// Callable from any thread, as the Code Pack's is (the engine reports progress from its
		/// own): the change is queued to the UI thread, in order.
		/// </summary>
		static void update(Action<TaskbarItemInfo> change) => Application.Current.Dispatcher.InvokeAsync(() => {
			var w = Application.Current.MainWindow;
			change(w.TaskbarItemInfo ?? (w.TaskbarItemInfo = new TaskbarItemInfo()));
		});

		public void SetProgressState(TaskbarProgressBarState state) =>
			update(i => i.ProgressState = state == TaskbarProgressBarState.NoProgress ? TaskbarItemProgressState.None : Enum.Parse<TaskbarItemProgressState>(state.ToString()));

		/// <summary>
		/// value is 0..1.
		/// </summary>
		public void SetProgressValue(double value) => update(i => i.ProgressValue = value);
	}
}

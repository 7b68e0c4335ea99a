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

		static TaskbarItemInfo info
		{
			get
			{
				var w = Application.Current.MainWindow;
				return w.TaskbarItemInfo ?? (w.TaskbarItemInfo = new TaskbarItemInfo());
			}
		}

		public void SetProgressState(TaskbarProgressBarState state) =>
			info.ProgressState = state == TaskbarProgressBarState.NoProgress ? TaskbarItemProgressState.None : Enum.Parse<TaskbarItemProgressState>(state.ToString());

		/// <summary>
		/// value is 0..1.
		/// </summary>
		public void SetProgressValue(double value) => info.ProgressValue = value;
	}
}

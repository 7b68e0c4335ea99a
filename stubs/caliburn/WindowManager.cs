// Stands in for the window manager of Caliburn.Micro's WPF platform package, which is not served
// (only Caliburn.Micro.Core is): shows a view model's view as a dialog or a window.
using System.Collections.Generic;
using System.Windows;

namespace Caliburn.Micro
{
	public interface IWindowManager
	{
		bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);
		void ShowWindow(object rootModel);
	}

	public class WindowManager : IWindowManager
	{
		/// <summary>
		/// The windows shown by ShowDialog that are still open: TryCloseAsync(result) gives these their DialogResult.
		/// </summary>
		internal static readonly HashSet<Window> dialogs = new HashSet<Window>();

		public bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
		{
			var w = createWindow(rootModel, settings);
			dialogs.Add(w);
			var result = w.ShowDialog();
			dialogs.Remove(w);
			return result;
		}

		public void ShowWindow(object rootModel) => createWindow(rootModel, null).Show();

		/// <summary>
		/// A view that is not a Window is shown inside one. The settings are Window properties by name.
		/// The model is activated now and deactivated when the window closes.
		/// </summary>
		static Window createWindow(object rootModel, IDictionary<string, object> settings)
		{
			var view = ViewLocator.viewFor(rootModel);
			var w = view as Window ?? new Window { Content = view, DataContext = rootModel, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen };
			if (rootModel is IHaveDisplayName && w.ReadLocalValue(Window.TitleProperty) == DependencyProperty.UnsetValue)
				w.SetBinding(Window.TitleProperty, nameof(IHaveDisplayName.DisplayName));
			if (settings != null)
				foreach (var kv in settings)
					w.GetType().GetProperty(kv.Key).SetValue(w, kv.Value);
			w.Closed += (s, e) => (rootModel as IDeactivate)?.DeactivateAsync(true);
			(rootModel as IActivate)?.ActivateAsync();
			return w;
		}
	}
}

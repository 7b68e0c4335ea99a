// Stands in for the WPF platform provider of Caliburn.Micro's WPF platform package, which is not
// served (only Caliburn.Micro.Core is, and alone it reports design mode and runs UI work inline).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
	public class WpfPlatformProvider : IPlatformProvider
	{
		readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

		public bool InDesignMode => false;
		public bool PropertyChangeNotificationsOnUIThread => true;

		public void BeginOnUIThread(System.Action action) => m_dispatcher.BeginInvoke(action);

		public Task OnUIThreadAsync(Func<Task> action) => m_dispatcher.InvokeAsync(action).Task.Unwrap();

		public void OnUIThread(System.Action action)
		{
			if (m_dispatcher.CheckAccess()) action();
			else m_dispatcher.Invoke(action);
		}

		public object GetFirstNonGeneratedView(object view) => view;

		public void ExecuteOnFirstLoad(object view, Action<object> handler)
		{
			var fe = (FrameworkElement)view;
			if (fe.IsLoaded) { handler(fe); return; }
			RoutedEventHandler h = null;
			h = (s, e) => { fe.Loaded -= h; handler(fe); };
			fe.Loaded += h;
		}

		public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
		{
			var fe = (FrameworkElement)view;
			EventHandler h = null;
			h = (s, e) => { fe.LayoutUpdated -= h; handler(fe); };
			fe.LayoutUpdated += h;
		}

		/// <summary>
		/// The window of the view closes: a dialog with the result given, if any. (Screen has already
		/// closed an item of a conductor through the conductor.)
		/// </summary>
		public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
		{
			var w = views.OfType<DependencyObject>().Select(Window.GetWindow).FirstOrDefault(x => x != null);
			return ct => {
				if (dialogResult != null && WindowManager.dialogs.Contains(w)) w.DialogResult = dialogResult;
				else w?.Close();
				return Task.CompletedTask;
			};
		}
	}
}

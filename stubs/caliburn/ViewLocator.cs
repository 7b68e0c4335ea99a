// Stands in for the view location, the x:Name conventions and the actions of Caliburn.Micro's WPF
// platform package, which is not served (only Caliburn.Micro.Core is).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
	public static class ViewLocator
	{
		/// <summary>
		/// DallaNo.ViewModels.XViewModel finds DallaNo.Views.XView. The model becomes the view's
		/// DataContext, the view's x:Names are bound, and the model gets AttachView. A model keeps
		/// its view until it is closed.
		/// </summary>
		public static FrameworkElement viewFor(object vm)
		{
			if ((vm as IViewAware)?.GetView() is FrameworkElement old)
				return old;
			var t = vm.GetType();
			var viewType = t.Assembly.GetType(t.Namespace.Replace(".ViewModels", ".Views") + "." + t.Name.Substring(0, t.Name.Length - "Model".Length), true);
			var view = (FrameworkElement)Activator.CreateInstance(viewType);
			view.DataContext = vm;
			bindNames(view);
			(vm as IViewAware)?.AttachView(view, null);
			return view;
		}

		/// <summary>
		/// Each named element of the view's XAML meets the member of that name on its DataContext: a
		/// Button or MenuItem calls the method, enabled by the Can… property if there is one; another
		/// control binds its usual property, unless the XAML binds or sets it already. An element
		/// whose DataContext is yet to come (WPF attaches a binding to the model's members in a later
		/// pass) is bound when it comes.
		/// </summary>
		static void bindNames(FrameworkElement view) =>
			// The XAML loader keeps a root's names in a name scope of its own type, a dictionary.
			bindNames(NameScope.GetNameScope(view) as IEnumerable<KeyValuePair<string, object>> ?? new NameScope());

		static void bindNames(IEnumerable<KeyValuePair<string, object>> names)
		{
			foreach (var kv in names)
			{
				if (!(kv.Value is FrameworkElement el))
					continue;
				if (el.DataContext == null)
				{
					DependencyPropertyChangedEventHandler arrived = null;
					arrived = (s, e) => { el.DataContextChanged -= arrived; bindNames(new[] { kv }); };
					el.DataContextChanged += arrived;
					continue;
				}
				var t = el.DataContext.GetType();
				if ((el is ButtonBase || el is MenuItem) && t.GetMethod(kv.Key, Type.EmptyTypes) != null)
				{
					string name = kv.Key;
					if (el is MenuItem mi) mi.Click += (s, e) => Message.Invoke(el.DataContext, name);
					else ((ButtonBase)el).Click += (s, e) => Message.Invoke(el.DataContext, name);
					if (t.GetProperty("Can" + name) != null && el.ReadLocalValue(UIElement.IsEnabledProperty) == DependencyProperty.UnsetValue)
						el.SetBinding(UIElement.IsEnabledProperty, "Can" + name);
					continue;
				}
				var p = t.GetProperty(kv.Key);
				var dp = el is TextBlock ? TextBlock.TextProperty : el is TextBox ? TextBox.TextProperty : el is ToggleButton ? ToggleButton.IsCheckedProperty
					: el is RangeBase ? RangeBase.ValueProperty : el is ContentControl ? ContentControl.ContentProperty : null;
				if (p == null || dp == null || el.ReadLocalValue(dp) != DependencyProperty.UnsetValue)
					continue;
				el.SetBinding(dp, new Binding(kv.Key) {
					Mode = ((FrameworkPropertyMetadata)dp.GetMetadata(el)).BindsTwoWayByDefault && p.GetSetMethod() != null ? BindingMode.TwoWay : BindingMode.OneWay,
					UpdateSourceTrigger = el is TextBox ? UpdateSourceTrigger.PropertyChanged : UpdateSourceTrigger.Default,
					Converter = dp == ContentControl.ContentProperty ? ModelToView.instance : null,
				});
			}
		}

		/// <summary>
		/// A ContentControl shows the view of a view model, such as the active item, and other content as it is.
		/// </summary>
		class ModelToView : IValueConverter
		{
			public static readonly ModelToView instance = new ModelToView();
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
				value != null && value.GetType().Name.EndsWith("ViewModel") ? viewFor(value) : value;
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
		}
	}

	public static class Message
	{
		public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached("Attach", typeof(string), typeof(Message));

		public static string GetAttach(DependencyObject d) => (string)d.GetValue(AttachProperty);

		/// <summary>
		/// Calls the method of that name on target, unless its Can… property is false.
		/// </summary>
		public static void Invoke(object target, string methodName)
		{
			var t = target.GetType();
			if (t.GetProperty("Can" + methodName)?.GetValue(target) is false)
				return;
			t.GetMethod(methodName, Type.EmptyTypes).Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
		}
	}
}

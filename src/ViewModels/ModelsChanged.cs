/*
 * Publishes a fresh ModelsChanged instance on the UI thread without awaiting delivery.
 */
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo.ViewModels
{
	class ModelsChanged
	{
		public static void publishOnGuiThread()
		{
			ModelsChanged me = new ModelsChanged();
			var em = IoC.Get<IEventAggregator>();
			em.PublishOnUIThreadAsync(me);
		}
	}
}

/*
 * Holds a Layers value and an object to deactivate, both fixed at construction.
 */
using DallaNo.Interop;

namespace DallaNo.ViewModels
{
	class PrintMessage
	{
		public readonly Layers layers;
		public readonly object vmToDeactivate;

		public PrintMessage(Layers layers, object vmToDeactivate)
		{
			this.layers = layers;
			this.vmToDeactivate = vmToDeactivate;
		}
	}
}

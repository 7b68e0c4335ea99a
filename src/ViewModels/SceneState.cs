/*
 * Scene snapshot: model states are copied into a new array, while the supportPoints array is kept
 * by reference, so later writes to it show here.
 */
using System.Collections.Generic;
using System.Linq;
using DallaNo.Interop;

namespace DallaNo.ViewModels
{
	class SceneState
	{
		public readonly Model.State[] modelStates;
		public readonly byte[] supportPoints;

		public SceneState(IEnumerable<Model.State> modelStates, byte[] supportPoints)
		{
			this.modelStates = modelStates.ToArray();
			this.supportPoints = supportPoints;
		}
	}
}

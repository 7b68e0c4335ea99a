/*
 * Activates a view model in a Caliburn conductor and returns a handle whose disposal deactivates
 * and closes it.
 */
using Caliburn.Micro;
using System;

namespace DallaNo
{
	static class Operation
	{
		class OperationImpl<tVM> : ActionOnDispose, iOperation<tVM>
		{
			private readonly tVM m_vm;
			public OperationImpl( tVM vm, System.Action actDispose ) : base(actDispose) { m_vm = vm; }
			public tVM operation { get { return m_vm; } }
		}

		public static iOperation<tVM> start<tVM, tConductor>( ConductorBase<tConductor> conductor, tVM vm )
			where tVM : tConductor
			where tConductor : class
		{
			// The activation task is not awaited, so activation may still be running when start
			// returns.
			conductor.ActivateItemAsync(vm);
			return new OperationImpl<tVM>(vm, () => conductor.DeactivateItemAsync(vm, true));
		}
	}
}

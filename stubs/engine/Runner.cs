// Stands in for the native engine's runner factory and runner, which can't be had here.
using System;

namespace DallaNo.Interop
{
	partial class Runner
	{
		public static iRunnerBegin create(Func<ISC, iServiceContainer> services)
		{
			throw new NotImplementedException();
		}
	}
}

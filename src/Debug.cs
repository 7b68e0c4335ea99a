using System;
using SC = Caliburn.Micro;

namespace DallaNo
{

	/// <summary>
	/// Inside this namespace, an unqualified Debug means this class, not System.Diagnostics.Debug.
	/// </summary>
	static class Debug
	{
		private static readonly DateTime dsConstructed = DateTime.UtcNow;
		public static void WriteLine( string fmt, params object[] args )
		{
			var timeSecond = (DateTime.UtcNow - dsConstructed).TotalSeconds;
		}
		public static object Assert
		{
			get;
			internal set;
		}
	}
}

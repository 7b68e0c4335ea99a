/*
 * Within the namespace, Debug.WriteLine resolves here and does nothing.
 */
using System;
using SC = Caliburn.Micro;

namespace DallaNo
{

	static class Debug
	{
		public static void WriteLine( string fmt, params object[] args )
		{
		}
		public static object Assert
		{
			get;
			internal set;
		}
	}
}

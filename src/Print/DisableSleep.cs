using System;
using System.Runtime.InteropServices;

namespace DallaNo.Print
{
	/// <summary>
	/// Keeps the system and the displays awake while it lives, so a print isn't cut by sleep.
	/// </summary>
	class DisableSleep : IDisposable
	{
		[DllImport("kernel32.dll")]
		static extern uint SetThreadExecutionState(uint esFlags);

		const uint ES_CONTINUOUS = 0x80000000;
		const uint ES_SYSTEM_REQUIRED = 1;
		const uint ES_DISPLAY_REQUIRED = 2;

		public DisableSleep() => SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);

		public void Dispose() => SetThreadExecutionState(ES_CONTINUOUS);
	}
}

/*
 * Publishes a ShiftChangedMessage when the combined state of the two Shift keys changes in any
 * window hooked by setupShiftHandler.
 */
using Caliburn.Micro;
using System.Windows;
using System.Windows.Input;

namespace DallaNo
{
	struct ShiftChangedMessage
	{
		public readonly bool nowPressed;
		public ShiftChangedMessage( bool p )
		{
			nowPressed = p;
		}
	}

	static class ShiftKeyState
	{
		public static void setupShiftHandler( this Window wnd )
		{
			wnd.PreviewKeyDown += actKey;
			wnd.PreviewKeyUp += actKey;
		}
		/// <summary>
		/// Read once when the class initializes, and shared by every hooked window.
		/// </summary>
		private static bool s_down = isDown();

		internal static bool isDown() { return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift); }
		private static bool isShift( this Key k ) { return (k == Key.LeftShift) || (k == Key.RightShift); }

		private static void actKey( object sender, KeyEventArgs e )
		{
			if (!e.Key.isShift())
				return;

			// Checks both keys rather than the event's key, so releasing one Shift while the other
			// is held publishes nothing.
			var now = isDown();
			if (now == s_down)
				return;

			s_down = now;
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(new ShiftChangedMessage(now));
		}
	}
}

/*
 * Tracks the position of one motor axis, rejects moves whose target falls outside the axis range,
 * and turns each finished move into a wait time based on distance and speed. The bounds check only
 * reads the position. The move itself updates it and returns the wait.
 */
using System;
using DallaNo.Print.Commands;

namespace DallaNo.Print.Control
{
	class AxisController
	{
		public int current { get; private set; }
		private readonly eMoveAxis axis;
		private readonly int min;
		private readonly int max;

		public AxisController(eMoveAxis axis, int min=0, int max=150000)
		{
			this.axis = axis;
			this.min = min;
			this.max = max;
			// The position stays at 0 until a move or setHome changes it.
			current = 0;
		}

		public void setHome() => current = 0;

		static readonly TimeSpan minExtra = TimeSpan.FromMilliseconds(100);
		const long waitExtraMultiplyMul = 105;
		const long waitExtraMultiplyDiv = 100;

		/// <summary>
		/// The formula treats the distance as micrometres and the speed as millimetres per minute.
		/// The result is the larger of two values: travel time plus 5%, or travel time plus 100 ms.
		/// Example: 6000 at speed 120 gives 3 s, so the choice is 3.15 s over 3.1 s. 1000 at speed
		/// 600 gives 0.1 s, so 0.2 s wins over 0.105 s.
		/// </summary>
		public static TimeSpan calcDelay(int umRel, int mmmSpeed)
		{
			umRel = Math.Abs(umRel);

			// The arithmetic is in long because TicksPerSecond is long. A speed of zero makes this
			// throw DivideByZeroException.
			var travel = TimeSpan.FromTicks(TimeSpan.TicksPerSecond * umRel * 60 / (1000L * mmmSpeed));
			var withPercent = TimeSpan.FromTicks(travel.Ticks * waitExtraMultiplyMul / waitExtraMultiplyDiv);
			var withMinExtra = travel + minExtra;
			return withMinExtra > withPercent ? withMinExtra : withPercent;
		}


		public TimeSpan moved(iPrintContext context, MoveCommandBase cmd)
		{
			int iOldCoord = current;
			// The position is updated before the delay is computed, so the delay uses the signed
			// difference. calcDelay then takes its absolute value.
			current = cmd.calcNewCoordinate(current);
			return calcDelay(current - iOldCoord, context.profile.speed(cmd.speed));
		}

		public void checkBounds(MoveCommandBase cmd)
		{
			if (cmd.axis != axis)
				throw new ArgumentException("Invalid axis");

			// The target is computed from the current position without storing it. The position
			// changes only later, in moved.
			int ix = cmd.calcNewCoordinate(current);
			if (ix < min || ix > max)
				throw new WouldOobException(axis, ix);
		}
	}
}

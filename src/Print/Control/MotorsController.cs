/*
 * Acts as the gate for every motor move. It keeps an AxisController per axis and refuses moves
 * until homing is complete. It sends a coordinate-mode command only when the mode changes, runs
 * the move, and then waits out the estimated travel time. The axis limits are static and read from
 * the hardware config, and the constructor copies them. Any failure other than the soft-limit
 * exception clears the homed state, so another homing cycle is needed.
 */
using System;
using System.Threading.Tasks;
using DallaNo.Print.Commands;
using xmlconf = DallaNo.XmlConfig;

namespace DallaNo.Print.Control
{
	class MotorsController
	{
		/// <summary>
		/// The limits are in thousandths of the config unit. setConfig multiplies by 1000 and
		/// rounds, so 94.0 becomes 94000. Only controllers built after setConfig see the new
		/// values.
		/// </summary>
		static int limitX = 200000;
		static int limitZ =  94000;
		static readonly iPrintCommand cmdAbsolute = new SimpleCommand("G90", eCommandConfirmation.Confirm);
		static readonly iPrintCommand cmdRelative = new SimpleCommand("G91", eCommandConfirmation.Confirm);

		public static void setConfig(xmlconf.Hardware config)
		{
			if (null != config.limits)
			{
				limitX = (int)Math.Round(config.limits.x * 1000);
				limitZ = (int)Math.Round(config.limits.z * 1000);
			}
		}


		/// <summary>
		/// Starts as true only when the disableMotors cheat is set. clearHome resets to the same
		/// value.
		/// </summary>
		public bool homingCycleComplete { get; private set; } = (xmlconf.instance.cheats.disableMotors);

		readonly AxisController X;
		readonly AxisController Z;
		/// <summary>
		/// Starts at the enum's default value, so a first move in that mode sends no mode command.
		/// </summary>
		eCoordinateMode m_mode;


		public MotorsController()
		{
			X = new AxisController(eMoveAxis.X, 0, limitX);
			Z = new AxisController(eMoveAxis.Z, 0, limitZ);
		}


		// Whem the homing cycle is successfully complete, tell this state object that movements are now possible
		public void setHome()
		{
			X.setHome();
			Z.setHome();

			homingCycleComplete = true;
		}


		// Someone's called us so the homing cycle is in progess - at this time, we don't know where the motors are
		public void clearHome() => homingCycleComplete = xmlconf.instance.cheats.disableMotors;



		AxisController axis(eMoveAxis ax)
		{
			switch (ax)
			{
				case eMoveAxis.X: return X;
				case eMoveAxis.Z: return Z;
				default: throw new ArgumentException("Unexpected eMoveAxis value");
			}
		}


		static iPrintCommand switchMode(eCoordinateMode mode)
		{
			switch (mode)
			{
				case eCoordinateMode.Absolute: return cmdAbsolute;
				case eCoordinateMode.Relative: return cmdRelative;
				default: throw new ArgumentException("Unexpected eCoordinateMode value");
			}
		}




		/// <summary>
		/// If the mode switch fails, m_mode keeps its old value and the next move sends the switch
		/// again.
		/// </summary>
		async Task<bool> prepareMove(iPrintContext context, eCoordinateMode mode)
		{
			if (homingCycleComplete == false)
				throw new ApplicationException("You must complete homing cycle before printing");

			// If we need to change the coordinate mode, do it now
			if (m_mode != mode)
			{
				// Does it work?
				if (! await switchMode(mode).exec(context))
					return false;

				// Success
				context.client.Info("Coordinate mode set to {0}", mode.ToString());
				m_mode = mode;
			}


			return true;
		}


		/// <summary>
		/// A soft-limit exception is logged and rethrown with the homed state left as it is. Any
		/// other exception also clears homingCycleComplete, so later moves throw until homing runs
		/// again.
		/// </summary>
		async Task<bool> execImpl<tCommand>(iPrintContext context, tCommand cmd, eCoordinateMode mode) where tCommand : MoveCommandBase
		{
			try
			{
				if (! await prepareMove(context, mode))
					return false;

				if (! await cmd.execImpl(context))
					return false;
			}
			catch (WouldOobException ex)
			{
				context.client.Warning(ex, "Move command would cause soft limit");
				throw;
			}
			catch (Exception ex)
			{
				context.client.Error(ex, "Move command failed");
				homingCycleComplete = false;
				throw;
			}

			return true;
		}

		public async Task<bool> exec(iPrintContext context, MoveCommandBase cmd)
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();
			AxisController ac = axis(cmd.axis);

			// The bounds check runs before any command is sent. An out-of-range move therefore
			// throws without reaching the controller.
			ac.checkBounds(cmd);
			PrintTimeProfiler.add(sw, eTimeMeasure.MoveMisc);
			sw.Restart();

			if (! await execImpl(context, cmd, cmd.coordinateMode))
				return false;

			var tsSync = sw.Elapsed;
			PrintTimeProfiler.add(sw, eTimeMeasure.MoveCommands);

			// Time already spent sending and confirming the command counts against the estimated
			// travel time. Example: an estimate of 3.15 s with 0.4 s spent sending gives a 2.75 s
			// wait. If sending took longer than the estimate, no wait happens. The tracked
			// position is updated only after the command succeeded.
			TimeSpan tsDelay = ac.moved(context, cmd) - tsSync;
			if (tsDelay.Ticks > 0)
				await Task.Delay(tsDelay);

			PrintTimeProfiler.add(sw, eTimeMeasure.MoveDelay);
			return true;
		}



		public iPrintCommand getCurrentStateCommand()
		{
			// Absolute moves back to the tracked positions of both axes, X first.
			return new CommandBatch(
				new MoveAbsCommand(eMoveAxis.X, X.current, eSpeedKey.manualRestoreX, eCommandConfirmation.AskAndRetry),
				new MoveAbsCommand(eMoveAxis.Z, Z.current, eSpeedKey.manualRestoreZ, eCommandConfirmation.AskAndRetry)
			);
		}
	}
}

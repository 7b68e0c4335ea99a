/*
 * Builds the command sequences for homing, positioning at the start of a print, lifting between
 * layers, finishing, and lifting on pause. Each sequence takes its positions and speeds from the
 * profile. It also defines a small record that describes a USB serial port. The sequences are lazy
 * iterators, so no command is created until the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

using DallaNo.Print.Control.Locate;
using DallaNo.Print.Commands;

namespace DallaNo.Print.Control
{
	static class Controller
	{
		public static bool selectPort(iPrintClient client)
		{
			return DeviceSelector.select(client, true);
		}


		/// <summary>
		/// Simple text commands use AskAndRetry, while header and layer moves use Confirm.
		/// </summary>
		static iPrintCommand simple(string cmd) => new SimpleCommand(cmd, eCommandConfirmation.AskAndRetry);
		static iPrintCommand delaySeconds(double sec) { return new DelayCommand(TimeSpan.FromSeconds(sec)); }


		public static IEnumerable<iPrintCommand> home(iProfile profile)
		{
			yield return simple("$h");
			// This command sits between the homing command and the first move. The absolute Z lift
			// that follows therefore works from the new origin.
			yield return new SetHomePositionCommand();

			yield return simple("G21");		// metric

			yield return new MoveAbsCommand(eMoveAxis.Z, profile.abs(eAbsKey.homeLift), eSpeedKey.homeLift, eCommandConfirmation.AskAndRetry);
		}

		public static IEnumerable<iPrintCommand> header(iProfile profile)
		{
			yield return new MoveAbsCommand(eMoveAxis.X, profile.abs(eAbsKey.headerX), eSpeedKey.headerX, eCommandConfirmation.Confirm);
			yield return new MoveAbsCommand(eMoveAxis.Z, profile.abs(eAbsKey.headerZ), eSpeedKey.headerZ, eCommandConfirmation.Confirm);
		}

		public static IEnumerable<iPrintCommand> liftSequence(iProfile profile, int umSliceThickness, bool bottomLayers)
		{
			// Both offsets come from the profile and are reused with opposite sign for the return
			// moves.
			int xRel = profile.rel(eRelKey.printX);
			int zRel = profile.rel(eRelKey.printZ);

			// Bottom layers use their own lift speeds
			eSpeedKey speedLiftX = eSpeedKey.printDownX;
			eSpeedKey speedLiftZ = eSpeedKey.printUpZ;
			// Only the outward X and upward Z moves switch to the bottom-layer speed keys. The two
			// return moves use the same keys for every layer.
			if (bottomLayers)
			{
				speedLiftX = eSpeedKey.printDownXBottom;
				speedLiftZ = eSpeedKey.printUpZBottom;
			}


			yield return new MoveRelCommand(eMoveAxis.X, xRel, speedLiftX, eCommandConfirmation.Confirm); 
			yield return new MoveRelCommand(eMoveAxis.Z, zRel, speedLiftZ, eCommandConfirmation.Confirm);

			yield return new MoveRelCommand(eMoveAxis.X, -xRel, eSpeedKey.printUpX, eCommandConfirmation.Confirm);
			// X returns to where it started, and Z ends up umSliceThickness past its start.
			// Example: zRel 5000 and slice 50 give +5000 and then -4950, a net +50.
			yield return new MoveRelCommand(eMoveAxis.Z, -zRel + umSliceThickness, eSpeedKey.printDownZ, eCommandConfirmation.Confirm);
		}

		public static iPrintCommand footer(iProfile profile)
		{
			return new MoveAbsCommand(eMoveAxis.Z, profile.abs(eAbsKey.footerZ), eSpeedKey.footerZ, eCommandConfirmation.AskAndRetry);
		}

		public static iPrintCommand pausedLiftCommand(iProfile profile)
		{
			return new MoveAbsCommand(eMoveAxis.Z, profile.abs(eAbsKey.manualUpZ), eSpeedKey.manualUpZ, eCommandConfirmation.AskAndRetry);
		}
	}

	internal class UsbComPort
	{
		public readonly string portName;
		public readonly string name;
		public readonly HardwareId hwId;

		public UsbComPort(string portName, string description, HardwareId id)
		{
			this.portName = portName;	// "COM3"
			this.name = description;	// "Nano USB2.0 UART (COM3 COM4) "
			this.hwId = id;
		}
	}
}

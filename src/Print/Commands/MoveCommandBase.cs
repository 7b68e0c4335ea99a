/*
 * Shared base for single-axis moves, holding the axis, the distance in micrometres and a speed
 * key, and writing them as a G1 line. exec hands the command to the controller, and execImpl is
 * how the controller gets back to BaseCommand's send-and-reply handling.
 */
using System;
using System.Threading.Tasks;
using DallaNo.Print.Control;

namespace DallaNo.Print.Commands
{
    abstract class MoveCommandBase : BaseCommand
    {
        public readonly eMoveAxis axis;
        public readonly int umCoordinate;
        public readonly eSpeedKey speed;
        /// <summary>
        /// Set once in the static constructor, so changes to the setting after the type is first
        /// used are not seen.
        /// </summary>
        private static readonly bool invertRelativeZ;

        public abstract eCoordinateMode coordinateMode { get; }

        static MoveCommandBase()
        {
            invertRelativeZ = XmlConfig.instance.hardware.misc.invertRelativeZ;
        }

        protected MoveCommandBase(
            eMoveAxis axis, int um, eSpeedKey speed, eCommandConfirmation commandConfirmation) :
            base(commandConfirmation)
        {
            this.axis = axis;
            umCoordinate = um;
            this.speed = speed;
        }

        protected override string send(iPrintContext context)
        {
            // Micrometres to millimetres, for example 1500 becomes 1.5.
            var coordinate = umCoordinate / 1000.0;
            // Only relative Z moves change sign; absolute moves and other axes are sent as given.
            if(invertRelativeZ && this is MoveRelCommand && axis == eMoveAxis.Z)
                coordinate = -coordinate;

            return context.port.sendLine(
                "G1 {0}{1} F{2}", axis.ToString(), coordinate, context.profile.speed(speed));
        }

        /// <summary>
        /// exec is overridden here, so this is the only public way to reach BaseCommand.exec.
        /// </summary>
        public Task<bool> execImpl(iPrintContext context)
        {
            return base.exec(context);
        }

        private static async Task<bool> fakeMove()
        {
            await Task.Delay(50);
            return true;
        }

        public override Task<bool> exec(iPrintContext context)
        {
            // With motors disabled, nothing is sent; the call waits 50 ms and reports success.
            if(XmlConfig.instance.cheats.disableMotors)
                return fakeMove();

            return context.controller.exec(context, this);
        }

        public abstract int calcNewCoordinate(int umOld);

    }
}

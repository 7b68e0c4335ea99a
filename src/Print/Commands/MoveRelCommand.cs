/*
 * A relative single-axis move whose offset is added to the current position, and which can
 * estimate how long it takes at its profile speed.
 */
using System;
using DallaNo.Print.Control;

namespace DallaNo.Print.Commands
{
    class MoveRelCommand : MoveCommandBase
    {
        public MoveRelCommand(
            eMoveAxis axis, int umRel, eSpeedKey speed, eCommandConfirmation commandConfirmation = eCommandConfirmation.AskAndRetry) :
            base(axis, umRel, speed, commandConfirmation)
        {
        }

        public override eCoordinateMode coordinateMode { get { return eCoordinateMode.Relative; } }

        /// <summary>
        /// For example, an old value of 10000 and an offset of -250 give 9750.
        /// </summary>
        public override int calcNewCoordinate(int umOld) { return umOld + umCoordinate; }

        /// <summary>
        /// The speed key is looked up in the given profile, and AxisController.calcDelay turns
        /// offset and speed into a time.
        /// </summary>
        public TimeSpan getMoveDuration(iProfile profile)
        {
            var mmmSpeed = profile.speed(this.speed);
            return AxisController.calcDelay(umCoordinate, mmmSpeed);
        }
    }
}

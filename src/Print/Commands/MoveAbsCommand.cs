/*
 * An absolute single-axis move in micrometres, so the new position is the target itself.
 */
using DallaNo.Print.Control;

namespace DallaNo.Print.Commands
{
    class MoveAbsCommand : MoveCommandBase
    {
        public MoveAbsCommand(
            eMoveAxis axis, int umAbs, eSpeedKey speed, eCommandConfirmation commandConfirmation = eCommandConfirmation.AskAndRetry) :
            base(axis, umAbs, speed, commandConfirmation)
        {
        }

        public override eCoordinateMode coordinateMode { get { return eCoordinateMode.Absolute; } }

        /// <summary>
        /// For example, an old value of 5000 and a target of 2000 give 2000.
        /// </summary>
        public override int calcNewCoordinate(int umOld) { return umCoordinate; }
    }
}

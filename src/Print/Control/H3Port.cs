/*
 * Holds a maxLineLength constant of 80, a callback contract for port arrival and removal, and a
 * coordinate-mode enum.
 */
using System.Runtime.ExceptionServices;
using System.Security;

namespace DallaNo.Print.Control
{
    static class Params
    {
        public const int maxLineLength = 80;
    }

    interface iPortDeviceEvents
    {
        void portArrived();

        void portRemoved();
    }

    enum eCoordinateMode : byte
    {
        None, Absolute, Relative
    }
}

/*
 * Models one numeric input: a value with a range and step, plus an optional callback that applies
 * the value elsewhere. Factories build it for translation, degrees, scale and distortion. User
 * changes go through setValue, which checks the range and lets the callback veto. Programmatic
 * changes go through resetValue, which skips both and raises evtReset so views can refresh.
 */
using System;

namespace DallaNo.ViewModels
{
    public class NumericInputVM
    {
        private double m_value;
        public readonly bool isDegrees;

        public double value { get { return m_value; } set { setValue(value); } }
        public double minimum { get; private set; }
        public double maximum { get; private set; }
        public double smallChange { get; private set; }

        private readonly Func<bool> trySetNewValue;

        private NumericInputVM(Func<bool> ts, bool deg = false) { trySetNewValue = ts; isDegrees = deg; }

        public static NumericInputVM translation(Func<bool> trySet, float size)
        {
            // The range is centered on zero: size 200 gives -100 to 100.
            return new NumericInputVM(trySet) { m_value = 0, minimum = -size/2, maximum = size/2, smallChange = 1 };
        }

        public static NumericInputVM translation(Func<bool> trySet, float min, float max)
        {
            return new NumericInputVM(trySet) { m_value = 0, minimum = min, maximum = max, smallChange = 1 };
        }

        public static NumericInputVM degrees(Func<bool> trySet)
        {
            // Degrees span -180 to 180 in steps of 5.
            return new NumericInputVM(trySet, true) { m_value = 0, minimum = -180, maximum = 180, smallChange = 5 };
        }

        public static NumericInputVM scale1(Func<bool> trySet)
        {
            // Starts at 100 and allows 5 to 5000 in steps of 5; scaleAll has the same setup.
            return new NumericInputVM(trySet, false) { m_value = 100, minimum = 5, maximum = 5000, smallChange = 5 };
        }

        public static NumericInputVM scaleAll(Func<bool> trySet)
        {
            return new NumericInputVM(trySet, false) { m_value = 100, minimum = 5, maximum = 5000, smallChange = 5 };
        }

        public static NumericInputVM distort(double min, double max, Func<bool> trySet)
        {
            // The value stays at its default of 0, and the step is 0.01.
            return new NumericInputVM(trySet, false) { minimum = min, maximum = max, smallChange = 0.01 };
        }

        public event Action<NumericInputVM> evtReset;
        public void resetValue(double val)
        {
            m_value = val;
            evtReset?.Invoke(this);
        }
        public static void resetVector(Microsoft.Xna.Framework.Vector2 v, params NumericInputVM[] inputs)
        {
            // Components go to the inputs in order, so inputs needs at least as many entries as
            // the vector has components; fewer throws IndexOutOfRangeException.
            inputs[0].resetValue(v.X);
            inputs[1].resetValue(v.Y);
        }
        public static void resetVector(Microsoft.Xna.Framework.Vector3 v, params NumericInputVM[] inputs)
        {
            inputs[0].resetValue(v.X);
            inputs[1].resetValue(v.Y);
            inputs[2].resetValue(v.Z);
        }
        public static void resetVector(Microsoft.Xna.Framework.Vector4 v, params NumericInputVM[] inputs)
        {
            inputs[0].resetValue(v.X);
            inputs[1].resetValue(v.Y);
            inputs[2].resetValue(v.Z);
            inputs[3].resetValue(v.W);
        }

        public bool setValue(double newValue)
        {
            var oldValue = m_value;
            // The new value is stored before any check. Without a callback it is kept with no
            // range check. Out of range it stays stored, but false is returned. Only a callback
            // returning false restores the old value.
            m_value = newValue;
            if (trySetNewValue == null)
                return true;
            if (newValue < minimum || newValue > maximum)
                return false;
            if(!trySetNewValue())
            {
                m_value = oldValue;
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return "NumericInputVM: " + m_value.ToString();
        }
    }
}

/*
 * Defines four fixed length units, each with a display name, a suffix and a factor to millimetres,
 * and maps the mesh unit enum onto them.
 */
using DallaNo.Interop;

namespace DallaNo {
    public class Unit {
        public readonly string name;
        public readonly string suffix;
        /// <summary>
        /// Millimetres per unit: 25.4 for inch, so a length in inches times mult gives millimetres.
        /// </summary>
        public readonly double mult;

        public static readonly Unit mm = new Unit("millimeters", "mm", 1);
        public static readonly Unit cm = new Unit("centimeters", "cm", 10);
        public static readonly Unit inch = new Unit("inches", "″", 25.4);
        public static readonly Unit meter = new Unit("meters", "m", 1000);
        
        public static readonly Unit[] all = new[] { mm, cm, inch, meter };
        
        /// <summary>
        /// Private, so the four static instances are the only ones that exist.
        /// </summary>
        private Unit(string n, string s, double m) { 
            this.name = n; this.suffix = s; this.mult = m;
        }

        public override string ToString() { return name; }
    }
    internal static class UnitExt {
        public static Unit unit(this eMeshUnits u) {
            switch(u) {
                case eMeshUnits.Inch: return Unit.inch;
                case eMeshUnits.m: return Unit.meter;
                case eMeshUnits.Cm: return Unit.cm;
            }
            // Any eMeshUnits value other than Inch, m and Cm falls back to millimetres.
            return Unit.mm;
        }
    }
}

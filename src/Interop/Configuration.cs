/*
 * Holds the work-area size and pixel resolutions exchanged with native code in ModelConfig, and
 * exposes them through iModelConfig by way of a private wrapper class. asInterface copies the
 * struct into that wrapper, so later updateWorkAreaSize calls change the wrapper's copy, not the
 * struct it came from. The wrapper derives per-axis pixel density and the allowed translation
 * range from the stored size. Vector3D is the double-precision vector used in the struct and in
 * XML, with exact value equality and conversion to the float Vector3.
 */
using Microsoft.Xna.Framework;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace DallaNo.Interop
{
    /// <summary>
    /// Mirrors C++ ModelConfig structure; must be kept in sync.  
    /// --- --- --- --- --- --- --- --- --- --- --- --- --- --- ---  
    /// Do NOT reorder structure fields!!  
    /// Allowed actions: add new field *only* at the end.  
    /// --- --- --- --- --- --- --- --- --- --- --- --- --- --- ---  
    /// Do NOT add non-blittable data, contents can only contain numeric types, enums and structures like Vector2D.
    /// </summary>
    struct ModelConfig
    {
        public Vector3D workAreaSize; // [mm]
        public CPoint resolutionSlicing; // [horizontal size of work area] / [horizontal size of build plate], [pixels]
        public CPoint resolutionSupports; // [horizontal size of work area] / [horizontal size of supports build plate], [pixels]

        public override string ToString()
        {
            var s = new System.Text.StringBuilder();
            s.AppendFormat("Work area: {0} x {1} x {2} mm; ", workAreaSize.x, workAreaSize.y, workAreaSize.z);
            s.AppendFormat("horizontal resolution: {0} x {1} px slicing, {2} x {3} px supports; ", this.resolutionSlicing.x, this.resolutionSlicing.y, this.resolutionSupports.x, this.resolutionSupports.y);
            return s.ToString();
        }

        /// <summary>
        /// Each call wraps a fresh copy of this struct, so separate wrappers never see each other's
        /// updates.
        /// </summary>
        public iModelConfig asInterface()
        {
            return new ConfigImpl(this);
        }

        class ConfigImpl : iModelConfig
        {
			/// <summary>
			/// The wrapper's own copy of the config; updateWorkAreaSize is the only member that
			/// changes it.
			/// </summary>
			ModelConfig m_config;
            public ConfigImpl(ModelConfig config)
            {
                this.m_config = config;
            }

            public Vector3 workAreaSizeAsFloat
            {
                get
                {
                    return this.m_config.workAreaSize.asFloat();
                }
            }

            ModelConfig iModelConfig.getConfig()
            {
                return this.m_config;
            }

            Vector3D iModelConfig.getResolution(bool forSupports)
            {
                // Pixels per millimetre on X and Y, and layers per millimetre on Z. Example: 1920
                // px across a 120 mm work area gives 16 px/mm, and 50-micron layers give 1000 / 50
                // = 20 layers/mm. A zero size or layer thickness yields infinity or NaN instead of
                // an exception, because every division is floating point.
                CPoint resolution = forSupports ? this.m_config.resolutionSupports : this.m_config.resolutionSlicing;
                return new Vector3D(resolution.x / this.m_config.workAreaSize.x, resolution.y / this.m_config.workAreaSize.y, (1000.0 / Settings.instance.layerMicrons));
            }

            void iModelConfig.updateWorkAreaSize(Vector3D sz)
            {
                this.m_config.workAreaSize = sz;
            }

            Vector3 iModelConfig.translationMin
            {
                get
                {
                    // The range is centred on the origin: a 120 mm wide work area gives a minimum
                    // X of -60.
                    return this.workAreaSizeAsFloat / -2.0f;
                }
            }

            Vector3 iModelConfig.translationMax
            {
                get
                {
                    // Example: a 200 mm tall work area gives a maximum Z of 100, doubled to 200,
                    // while the minimum Z stays at -100.
                    var max = this.workAreaSizeAsFloat / 2.0f;
                    max.Z *= 2.0f; // Z position should go anywhere above build plate
                    return max;
                }
            }
        }
    }

    public struct Vector3D
    {
        /// <summary>
        /// XmlAttribute writes each component as an attribute rather than as a child element.
        /// </summary>
        [XmlAttribute] public double x, y, z;

        public override string ToString()
        {
            return string.Format("{{ {0}, {1}, {2} }}", this.x, this.y, this.z);
        }

        public Vector3 asFloat()
        {
            return new Vector3((float)x, (float)y, (float)z);
        }

        /// <summary>
        /// Widens float components to double, which loses no precision.
        /// </summary>
        public Vector3D(Vector3 f)
        {
            this.x = f.X;
            this.y = f.Y;
            this.z = f.Z;
        }

        public Vector3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3D operator *(Vector3D v, double val)
        {
            return new Vector3D(v.x * val, v.y * val, v.z * val);
        }

        /// <summary>
        /// Divides by multiplying with the reciprocal, so a zero divisor gives infinite or NaN
        /// components rather than throwing.
        /// </summary>
        public static Vector3D operator /(Vector3D v, double val)
        {
            val = 1.0 / val;
            return v * val;
        }

        /// <summary>
        /// Compares components exactly, with no tolerance; a NaN component makes a vector unequal
        /// even to itself.
        /// </summary>
        public static bool operator ==(Vector3D a, Vector3D b)
        {
            return (a.x == b.x) && (a.y == b.y) && (a.z == b.z);
        }

        public static bool operator !=(Vector3D a, Vector3D b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is Vector3D))
                return false;

            return (this == (Vector3D)obj);
        }

        /// <summary>
        /// Combines the three component hashes with the 17/31 multiply-add scheme; the arithmetic
        /// wraps on overflow in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            const int prime = 31;
            const int primeBase = 17;

            int ret = primeBase;
            ret = ret * prime + this.x.GetHashCode();
            ret = ret * prime + this.y.GetHashCode();
            ret = ret * prime + this.z.GetHashCode();
            return ret;
        }
    }
}

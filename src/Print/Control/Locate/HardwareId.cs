/*
 * Parses and compares USB hardware identifiers of the form VID_xxxx&PID_xxxx with an optional
 * &REV_xxxx, as found inside device instance strings. Values are held as 16-bit numbers. Equality,
 * hashing and formatting all treat an absent revision as different from any present one.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DallaNo.Print.Control.Locate
{
    class HardwareId
    {
        ///<summary> 'deviceString' should contain text like VID_1234&PID_5678[&REV_4321] </summary>
        public static HardwareId tryParse( string deviceString )
        {
            if( string.IsNullOrEmpty(deviceString) )
                return null;
            // The pattern with a revision is tried first, because the shorter pattern would also
            // match and drop the revision. Matching is case-insensitive and may start anywhere in
            // the string. For example, "USB\VID_2341&PID_0043\x" gives vid 0x2341, pid 0x43 and
            // rev null.
            Match m = s_reVidPidRev.Match( deviceString );
            if( m.Success )
                return new HardwareId( m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value );
            m = s_reVidPid.Match( deviceString );
            if( m.Success )
                return new HardwareId( m.Groups[1].Value, m.Groups[2].Value, null );
            return null;
        }

        HardwareId( string vid, string pid, string rev )
        {
            // The regex groups are exactly four hex digits, so parsing always succeeds and fits a
            // ushort.
            this.vid = ushort.Parse( vid, NumberStyles.HexNumber );
            this.pid = ushort.Parse( pid, NumberStyles.HexNumber );
            if( string.IsNullOrEmpty(rev) )
                this.rev = null;
            else
                this.rev = ushort.Parse( rev, NumberStyles.HexNumber );
        }

        public override string ToString()
        {
            var buff = new StringBuilder(32);
            // Always writes uppercase four-digit hex, so a pid of 0x43 prints as 0043 whatever
            // case the input used.
            buff.AppendFormat( "VID_{0:X4}&PID_{1:X4}", vid, pid );
            if( rev!=null )
                buff.AppendFormat( "&REV_{0:X4}", rev.Value );
            return buff.ToString();
        }

        public override bool Equals( object obj )
        {
            return Equals( obj as HardwareId );
        }

        public bool Equals( HardwareId obj )
        {
            if( obj!=(HardwareId)null && obj.vid==vid && obj.pid==pid )
            {
                int? a = obj.rev;
                int? b = rev;
                // Equal only when neither has a revision or both have the same one. REV_0000 is
                // therefore not equal to no revision.
                return a.GetValueOrDefault()==b.GetValueOrDefault() && a.HasValue==b.HasValue;
            }
            return false;
        }

        public static bool operator == ( HardwareId a, HardwareId b )
        {
            if( ReferenceEquals(a,b) )
                return true;
            // The casts to object keep these null checks from recursing into this operator.
            if( (object)a==null || (object)b==null )
                return false;
            return a.Equals(b);
        }

        public static bool operator != ( HardwareId a, HardwareId b )
        {
            return !(a==b);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            hash = hash * 31 + vid.GetHashCode();
            hash = hash * 31 + pid.GetHashCode();
            // rev is hashed exactly when Equals compares it, so equal ids always get equal hashes.
            if( rev!=null )
                hash = hash *31 + rev.Value.GetHashCode();
            return hash;
        }

        public readonly ushort vid;
        public readonly ushort pid;
        public readonly ushort? rev;

        static readonly Regex s_reVidPidRev = new Regex( "vid_([0-9a-fA-F]{4})&pid_([0-9a-fA-F]{4})&rev_([0-9a-fA-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled );
        static readonly Regex s_reVidPid    = new Regex( "vid_([0-9a-fA-F]{4})&pid_([0-9a-fA-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled );
    }
}

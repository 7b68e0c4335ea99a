/*
 * Reversibly escapes text for use in file names: file turns each character invalid in a file name,
 * and '%' itself, into a hex escape, and display decodes those escapes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Caliburn.Micro;

namespace DallaNo {
    static class SafeFileNames {

        static readonly HashSet<char> hsExcape;
        static SafeFileNames() {
            hsExcape = new HashSet<char>(Path.GetInvalidFileNameChars());
            hsExcape.Add('%');
        }

        /// <summary>
        /// Converts display name to a string that could be used in file names,
        /// escaping characters invalid in file names and '%'.
        /// </summary>
        public static string file(string display) {
            StringBuilder result = new StringBuilder(display.Length + 8);
            foreach(char c in display) {
                if(!hsExcape.Contains(c)) { result.Append(c); continue; }
                int ic = c;
                // Codes below 0x100 take two hex digits, others take four behind a doubled '%'.
                // For example, '%' gives "%25", and a char 0x2044 would give "%%2044". Escaping
                // '%' keeps decoding unambiguous.
                if(ic < 0x100) { result.AppendFormat("%{0:X2}", ic); continue; }
                result.AppendFormat("%%{0:X4}", ic);
            }
            return result.ToString();
        }

        public static string display(string file) {
            StringBuilder result = new StringBuilder(file.Length);
            for(int i = 0; i < file.Length; ++i) {
                char c = file[i];
                if(c != '%') { result.Append(c); continue; }
                ++i;
                string code;
                // A truncated or non-hex escape makes the indexing, Substring or Int32.Parse
                // throw.
                if(file[i] != '%') { code = file.Substring(i, 2); }
                else {
                    ++i;
                    code = file.Substring(i, 4);
                }
                int ic = Int32.Parse(code, System.Globalization.NumberStyles.HexNumber);
                result.Append((char)ic);
                // Moves i past the digits. Example "a%25b": at the '%', i becomes 2 and code is
                // "25"; i ends at 3, and the loop's ++i lands on 'b'.
                i += code.Length;
                --i; //loop will inc it anyway
            }
            return result.ToString();
        }
    }
}

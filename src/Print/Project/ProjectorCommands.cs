/*
 * Turns configured projector command text into bytes to send. A value made only of an even number
 * of hex digits is read as raw bytes, and anything else has its escapes unescaped and is
 * ASCII-encoded. A multi-line setup script yields one byte array per non-empty, non-comment line,
 * each with the line ending appended.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

namespace DallaNo.Print.Project {
	internal static class ProjectorCommands {
		private static readonly char[] lineDelims = "\r\n".ToCharArray();

		private static bool isHexString( string hex ) {
			// An odd length fails, so "abc" is sent as text. An empty string passes and decodes to
			// zero bytes.
			if ( hex.Length % 2 == 1 ) return false; //hex must be multiple of 2 chars
			foreach ( char c in hex ) {
				if ( c < '0' || c > '9' )
					if ( c < 'a' || c > 'f' )
						if ( c < 'A' || c > 'F' )
							return false;
			}
			return true;
		}

		//NOTE assumes the string has a valid length
		private static byte[] bytesFromHex( string hex ) {
			int N = hex.Length;
			byte[] arr = new byte[N / 2];
			for ( int i = 0; i < N; i += 2 ) {
				arr[i / 2] = Convert.ToByte( hex.Substring( i, 2 ), 16 );
			}
			return arr;
		}

		public static byte[] decode( string val ) {
			if ( isHexString( val ) ) return bytesFromHex( val );
			val = Regex.Unescape( val );
			return Encoding.ASCII.GetBytes( val );
		}

		public static byte[] combine( byte[] first, byte[] second ) {
			byte[] joined = new byte[first.Length + second.Length];
			Buffer.BlockCopy( first, 0, joined, 0, first.Length );
			Buffer.BlockCopy( second, 0, joined, first.Length, second.Length );
			return joined;
		}

		public static IEnumerable<byte[]> decodeSetup( string val, string lineEnd ) {
			// Splitting on both '\r' and '\n' and dropping empty entries handles CRLF, LF and
			// blank lines alike.
			string[] arr = val.Split( lineDelims, StringSplitOptions.RemoveEmptyEntries );
			if ( arr.Length == 0 ) yield break;

			var lineEndBytes = Encoding.ASCII.GetBytes( lineEnd );

			foreach ( string lineStart in arr ) {
				string line = lineStart.Trim();
				if ( string.IsNullOrEmpty( line ) ) continue;
				// Everything from the first '#' onward is dropped. So "AB01 # power" trims to
				// "AB01", which is sent as bytes 0xAB 0x01 followed by the line ending.
				int comment = line.IndexOf( '#' );
				if ( comment >= 0 ) {
					line = line.Substring( 0, comment ).TrimEnd();
					if ( string.IsNullOrEmpty( line ) ) continue;
				}
				yield return combine( decode( line ), lineEndBytes );
			}
		}
	}
}

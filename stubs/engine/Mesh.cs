// Stands in for the native engine: the triangles of a loaded STL, and what is computed from them.
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DallaNo.Interop.Engine
{
	class Mesh
	{
		public readonly string path;
		/// <summary>
		/// Three vertices per triangle, in the file's coordinates.
		/// </summary>
		public readonly Vector3[] v;

		Mesh(string path, Vector3[] v)
		{
			this.path = path;
			this.v = v;
		}

		const int cbHeader = 84, cbRecord = 50;

		/// <summary>
		/// A binary STL when the size matches its triangle count, else an ASCII one. Repair drops
		/// the triangles without area.
		/// </summary>
		public static Mesh parse(string path, byte[] d, bool repair, ProgressDelegate progress)
		{
			var v = d.Length >= cbHeader && cbHeader + cbRecord * (long)BitConverter.ToUInt32(d, 80) == d.Length ? binary(d, progress) : ascii(Encoding.ASCII.GetString(d));
			if(repair)
				v = Enumerable.Range(0, v.Length / 3).Where(t => normal(v, t) != Vector3.Zero).SelectMany(t => v.Skip(t * 3).Take(3)).ToArray();
			if(v.Length == 0)
				throw new InvalidDataException("No triangles in " + path);
			progress?.Invoke(1);
			return new Mesh(path, v);
		}

		/// <summary>
		/// Reads exactly one binary STL from the stream.
		/// </summary>
		public static Mesh read(string path, IStreamForRead s, ProgressDelegate progress)
		{
			var head = readExactly(s, cbHeader);
			var d = head.Concat(readExactly(s, cbRecord * (long)BitConverter.ToUInt32(head, 80))).ToArray();
			return new Mesh(path, binary(d, progress));
		}

		/// <summary>
		/// Read in steps, so that a count past the stream's end fails there.
		/// </summary>
		internal static byte[] readExactly(IStreamForRead s, long count)
		{
			var ms = new MemoryStream();
			var b = new byte[0x10000];
			uint cb = 1;
			while(ms.Length < count && cb > 0) {
				s.Read(b, (uint)Math.Min(b.Length, count - ms.Length), out cb);
				ms.Write(b, 0, (int)cb);
			}
			if(ms.Length != count)
				throw new EndOfStreamException();
			return ms.ToArray();
		}

		static Vector3[] binary(byte[] d, ProgressDelegate progress)
		{
			int n = (int)BitConverter.ToUInt32(d, 80);
			var v = new Vector3[n * 3];
			for(int i = 0; i < v.Length; i++) {
				int o = cbHeader + i / 3 * cbRecord + 12 + i % 3 * 12;
				v[i] = new Vector3(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8));
				if(i % 0x30000 == 0)
					progress?.Invoke((double)i / v.Length);
			}
			return v;
		}

		static Vector3[] ascii(string s)
		{
			var tok = s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if(tok.Length == 0 || !tok[0].Equals("solid", StringComparison.OrdinalIgnoreCase))
				throw new InvalidDataException("Not an STL file");
			Func<string, float> f = t => float.Parse(t, CultureInfo.InvariantCulture);
			var v = new List<Vector3>();
			for(int i = 0; i + 3 < tok.Length; i++)
				if(tok[i].Equals("vertex", StringComparison.OrdinalIgnoreCase))
					v.Add(new Vector3(f(tok[i + 1]), f(tok[i + 2]), f(tok[i + 3])));
			if(v.Count % 3 != 0)
				throw new InvalidDataException("A facet of the STL file is incomplete");
			return v.ToArray();
		}

		/// <summary>
		/// The binary STL that read() reads back.
		/// </summary>
		public byte[] toBinary()
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write(new byte[80]);
			w.Write((uint)(v.Length / 3));
			for(int t = 0; t < v.Length / 3; t++) {
				foreach(var p in v.Skip(t * 3).Take(3).Prepend(normal(v, t))) {
					w.Write(p.X);
					w.Write(p.Y);
					w.Write(p.Z);
				}
				w.Write((ushort)0);
			}
			return ms.ToArray();
		}

		static Vector3 normal(Vector3[] v, int t)
		{
			var n = Vector3.Cross(v[t * 3 + 1] - v[t * 3], v[t * 3 + 2] - v[t * 3]);
			return n == Vector3.Zero ? n : Vector3.Normalize(n);
		}

		public IEnumerable<Vector3> transformed(Matrix m) => v.Select(p => Vector3.Transform(p, m));

		public BoundingBox bounds(Matrix m) => BoundingBox.CreateFromPoints(transformed(m));

		/// <summary>
		/// The centroid of the enclosed volume; of the bounds when the mesh encloses none.
		/// </summary>
		public Vector3 centerOfMass()
		{
			double vol = 0;
			var c = Vector3.Zero;
			for(int i = 0; i < v.Length; i += 3) {
				var dv = Vector3.Dot(v[i], Vector3.Cross(v[i + 1], v[i + 2])) / 6;
				vol += dv;
				c += (v[i] + v[i + 1] + v[i + 2]) * (dv / 4);
			}
			if(Math.Abs(vol) < 1e-9) {
				var b = bounds(Matrix.Identity);
				return (b.Min + b.Max) / 2;
			}
			return c / (float)vol;
		}

		public Vector3 lowest(Matrix m) => v.MinBy(p => Vector3.Transform(p, m).Z);

		/// <summary>
		/// Where the triangles, placed by m, cross the plane at height z.
		/// </summary>
		public IEnumerable<(Vector3, Vector3)> cut(Matrix m, float z)
		{
			var w = transformed(m).ToArray();
			for(int i = 0; i < w.Length; i += 3) {
				var pts = new List<Vector3>();
				for(int k = 0; k < 3; k++) {
					Vector3 a = w[i + k], b = w[i + (k + 1) % 3];
					if((a.Z - z) * (b.Z - z) < 0 || (a.Z == z && b.Z != z))
						pts.Add(Vector3.Lerp(a, b, (z - a.Z) / (b.Z - a.Z)));
				}
				if(pts.Count == 2)
					yield return (pts[0], pts[1]);
			}
		}

		/// <summary>
		/// The nearest triangle the ray meets, placed by m: its distance, and the point in the
		/// file's coordinates.
		/// </summary>
		public bool hit(Matrix m, Ray ray, out float dist, out Vector3 local)
		{
			var w = transformed(m).ToArray();
			dist = float.MaxValue;
			local = Vector3.Zero;
			for(int i = 0; i < w.Length; i += 3) {
				Vector3 e1 = w[i + 1] - w[i], e2 = w[i + 2] - w[i], p = Vector3.Cross(ray.Direction, e2);
				float det = Vector3.Dot(e1, p);
				if(Math.Abs(det) < 1e-12f)
					continue;
				var s = ray.Position - w[i];
				float u = Vector3.Dot(s, p) / det;
				var q = Vector3.Cross(s, e1);
				float bv = Vector3.Dot(ray.Direction, q) / det, t = Vector3.Dot(e2, q) / det;
				if(u < 0 || bv < 0 || u + bv > 1 || t < 0 || t >= dist)
					continue;
				dist = t;
				local = v[i] + (v[i + 1] - v[i]) * u + (v[i + 2] - v[i]) * bv;
			}
			return dist < float.MaxValue;
		}
	}
}

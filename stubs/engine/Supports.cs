// Stands in for the native engine: support points, the unsupported areas, and slicing results.
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DallaNo.Interop.Engine
{
	/// <summary>
	/// A support's tip on model <see cref="model"/> (its stencil id), in the model file's coordinates.
	/// Saved as an int count, then per point the id, the manual flag and three floats.
	/// </summary>
	record struct SupportPoint(byte model, bool manual, Vector3 local)
	{
		const int cbPoint = 14;

		public static List<SupportPoint> read(byte[] b)
		{
			var r = new BinaryReader(new MemoryStream(b));
			return Enumerable.Range(0, r.ReadInt32()).Select(_ => new SupportPoint(r.ReadByte(), r.ReadBoolean(), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()))).ToList();
		}

		public static List<SupportPoint> read(IStreamForRead s)
		{
			var head = Mesh.readExactly(s, 4);
			return read(head.Concat(Mesh.readExactly(s, BitConverter.ToInt32(head) * (long)cbPoint)).ToArray());
		}

		public static byte[] toBytes(IEnumerable<SupportPoint> pts)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			var arr = pts.ToArray();
			w.Write(arr.Length);
			foreach(var p in arr) {
				w.Write(p.model);
				w.Write(p.manual);
				w.Write(p.local.X);
				w.Write(p.local.Y);
				w.Write(p.local.Z);
			}
			return ms.ToArray();
		}

		public static void write(IStreamForWrite stm, IEnumerable<SupportPoint> pts)
		{
			var b = toBytes(pts);
			stm.Write(b, (uint)b.Length);
		}
	}

	class EngineUnsupported : iUnsupportedSet
	{
		public readonly List<SupportPoint> points;
		public EngineUnsupported(List<SupportPoint> points) { this.points = points; }
	}

	class EngineSupports : iSupportsSet
	{
		public readonly List<SupportPoint> points;
		readonly EngineView m_view;
		IntPtr m_ranges;

		public EngineSupports(EngineView view, IEnumerable<SupportPoint> points)
		{
			m_view = view;
			this.points = points.ToList();
		}

		void iSupportsSet.savePoints(IStreamForWrite stm, byte skipModelId, out bool any)
		{
			var pts = points.Where(p => p.model != skipModelId).ToList();
			SupportPoint.write(stm, pts);
			any = pts.Count > 0;
		}

		/// <summary>
		/// The manual points, and all the points of the models listed.
		/// </summary>
		void iSupportsSet.saveManualPoints(IStreamForWrite stm, byte[] modelsToRetainAll, int nModelsToRetainAll, out bool any)
		{
			var pts = points.Where(p => p.manual || modelsToRetainAll.Take(nModelsToRetainAll).Contains(p.model)).ToList();
			SupportPoint.write(stm, pts);
			any = pts.Count > 0;
		}

		/// <summary>
		/// The layers, as last sliced, from each tip down by the tip's length; the ranges stay
		/// valid until the next call.
		/// </summary>
		void iSupportsSet.getSupportTipsLayers(out int nRanges, out IntPtr pRanges)
		{
			var layers = new SortedSet<int>();
			foreach(var p in points) {
				var z = m_view.worldOf(p).Z - m_view.plateZ;
				for(int l = (int)((z - m_view.tipLength) * m_view.layersPerMm); l <= (int)(z * m_view.layersPerMm); l++)
					layers.Add(l);
			}
			var ranges = new List<int>();
			foreach(var l in layers) {
				if(ranges.Count > 0 && ranges[^2] + ranges[^1] == l)
					ranges[^1]++;
				else
					ranges.AddRange(new[] { l, 1 });
			}
			Marshal.FreeHGlobal(m_ranges);
			m_ranges = Marshal.AllocHGlobal(Math.Max(1, ranges.Count) * sizeof(int));
			Marshal.Copy(ranges.ToArray(), 0, m_ranges, ranges.Count);
			nRanges = ranges.Count / 2;
			pRanges = m_ranges;
		}

		void iSupportsSet.getParameters(out sSupportParams parameters) => throw new NotImplementedException();
	}

	class EngineLayers : iLayers
	{
		readonly sLayersMetadata m_meta;

		public EngineLayers(sLayersMetadata meta) { m_meta = meta; }

		void iLayers.getMetadata(ref sLayersMetadata meta) => meta = m_meta;

		iLayersView iLayers.getView(bool forProjector) => new EngineLayersView(m_meta.totalLayers);

		/// <summary>
		/// The projector's colours apply to frames, and none are rendered.
		/// </summary>
		void iLayers.setupProjector(ref sProjectorConfig config) { }

		/// <summary>
		/// No frames were rendered, so there is nothing to compress in each layer.
		/// </summary>
		void iLayers.kompress(ProgressDelegate progress)
		{
			for(int l = 1; l <= m_meta.totalLayers; l++)
				progress?.Invoke((double)l / m_meta.totalLayers);
		}

		void iLayers.save(iLayersArchive archive)
		{
			var meta = m_meta;
			archive.writeMetadata(ref meta);
		}
	}

	/// <summary>
	/// Renders nothing: no layer has a frame to show.
	/// </summary>
	class EngineLayersView : iLayersView
	{
		const int S_FALSE = 1, E_INVALIDARG = unchecked((int)0x80070057), E_FAIL = unchecked((int)0x80004005);
		readonly int m_count;

		public EngineLayersView(int count) { m_count = count; }

		void iLayersView.SetFrontBufferAvailable(bool available) { }

		int iLayersView.GetBackBuffer(out IntPtr pSurface)
		{
			pSurface = IntPtr.Zero;
			return E_FAIL;
		}

		int iLayersView.previewLayer(int layer, bool onlySupportTips) => layer >= 0 && layer < m_count ? S_FALSE : E_INVALIDARG;
	}

	/// <summary>
	/// Runs a job on the thread pool and reports to the awaiter; Cancel makes the job stop with
	/// OperationCanceledException.
	/// </summary>
	class EngineTask : ITask
	{
		readonly CancellationTokenSource m_cts = new CancellationTokenSource();

		void ITask.Cancel() => m_cts.Cancel();

		public static ITask run(IAwaiter awaiter, Func<CancellationToken, object> job)
		{
			var t = new EngineTask();
			Task.Run(() => {
				object res = null;
				int hr = api.S_OK;
				try { res = job(t.m_cts.Token); }
				catch(Exception ex) { hr = ex.HResult; }
				awaiter.Completed(hr, res);
			});
			return t;
		}
	}
}

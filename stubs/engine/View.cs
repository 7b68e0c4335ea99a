// Stands in for the native engine: the 3D scene, its supports and its slicing. It draws nothing.
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DallaNo.Interop.Engine
{
	class EngineView : iRenderView
	{
		const int S_FALSE = 1, E_FAIL = unchecked((int)0x80004005), DISP_E_OVERFLOW = unchecked((int)0x8002000A);
		/// <summary>
		/// Stencil ids 1..254; 255 means no model.
		/// </summary>
		const int maxModels = 254;

		readonly object m_sync = new object();
		readonly List<EngineModel> m_models = new List<EngineModel>();
		Vector3D m_workArea;
		CPoint m_size;
		Matrix m_world = Matrix.Identity, m_view = Matrix.Identity, m_proj = Matrix.Identity;
		PickerDelegate m_picker;
		EngineSupports m_supports;
		internal float layersPerMm, tipLength;

		public EngineView(Vector3D workArea) { m_workArea = workArea; }

		internal float plateZ => (float)-m_workArea.z / 2;

		EngineModel[] models() { lock(m_sync) return m_models.ToArray(); }

		internal Vector3 worldOf(SupportPoint p) => Vector3.Transform(p.local, models().First(m => m.stencil == p.model).world);

		void iRenderView.SetPixelSize(int x, int y) => m_size = new CPoint(x, y);

		int iRenderView.SetFrontBufferAvailable(bool available) => api.S_OK;

		int iRenderView.GetBackBuffer(out IntPtr pSurface)
		{
			pSurface = IntPtr.Zero;
			return E_FAIL;
		}

		int iRenderView.BeginRender() => api.S_OK;

		void iRenderView.GetFrame(out eFrameResult result) => result = eFrameResult.NoFrameReady;

		void iRenderView.GetViewTransforms(out Matrix world, out Matrix view, out Matrix proj)
		{
			world = m_world;
			view = m_view;
			proj = m_proj;
		}

		void iRenderView.SetViewTransforms(ref Matrix world, ref Matrix view, ref Matrix proj)
		{
			m_world = world;
			m_view = view;
			m_proj = proj;
		}

		void iRenderView.ListModels(out iModel[] models) => models = this.models();

		/// <summary>
		/// A model already in the scene is added again as a new instance of the same mesh.
		/// </summary>
		void iRenderView.AddModel(iModel model)
		{
			var m = (EngineModel)model;
			lock(m_sync) {
				if(m_models.Count >= maxModels)
					throw api.exceptionFromHr(DISP_E_OVERFLOW);
				if(m_models.Contains(m))
					m = new EngineModel(m.mesh) { world = m.world };
				m.stencil = (byte)Enumerable.Range(1, maxModels).First(id => m_models.All(o => o.stencil != id));
				m.view = this;
				m_models.Add(m);
			}
		}

		void iRenderView.RemoveModel(iModel model)
		{
			lock(m_sync)
				m_models.Remove((EngineModel)model);
		}

		/// <summary>
		/// Moves the model along X past the others, with mmClearance between, when its outline
		/// overlaps one of theirs; S_FALSE when it stays.
		/// </summary>
		int iRenderView.AutoPositionModel(iModel model, out Matrix transform, float mmClearance)
		{
			var m = (EngineModel)model;
			transform = m.world;
			var b = m.mesh.bounds(m.world);
			var others = models().Where(o => o != m).Select(o => o.mesh.bounds(o.world)).ToList();
			if(!others.Any(o => o.Min.X < b.Max.X && b.Min.X < o.Max.X && o.Min.Y < b.Max.Y && b.Min.Y < o.Max.Y))
				return S_FALSE;
			transform *= Matrix.CreateTranslation(others.Max(o => o.Max.X) + mmClearance - b.Min.X, 0, 0);
			return api.S_OK;
		}

		void iRenderView.SetWorkAreaSize(ref Vector3D vaSize) => m_workArea = vaSize;

		/// <summary>
		/// With IncludeSupports, shown supports reach down to the build plate.
		/// </summary>
		void iRenderView.GetModelsBounds(eBoundsFlags flags, out BoundingBox bbox)
		{
			var all = models();
			bbox = all.Length == 0 ? new BoundingBox() : all.Select(m => m.mesh.bounds(m.world)).Aggregate(BoundingBox.CreateMerged);
			if(flags.HasFlag(eBoundsFlags.IncludeSupports) && m_supports != null && all.Length > 0)
				bbox.Min.Z = plateZ;
		}

		/// <summary>
		/// How high the scene reaches above the build plate.
		/// </summary>
		void iRenderView.GetHeightFromBuildPlate(out float mmHeight)
		{
			var all = models();
			mmHeight = all.Length == 0 ? 0 : all.Max(m => m.mesh.bounds(m.world).Max.Z) - plateZ;
		}

		/// <summary>
		/// Height runs from -1 at the build plate to 1 at the top of the work area. Only the debug
		/// dump is written: the cut at that height as SVG, in mm.
		/// </summary>
		void iRenderView.ShowSlice(float height, bool cutBottomHalf, IStreamForWrite debugDump)
		{
			if(debugDump == null)
				return;
			var z = height * (float)m_workArea.z / 2;
			var sb = new StringBuilder(string.Format(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{0} {1} {2} {3}\"><path fill=\"none\" stroke=\"black\" stroke-width=\"0.1\" d=\"", -m_workArea.x / 2, -m_workArea.y / 2, m_workArea.x, m_workArea.y));
			foreach(var m in models())
				foreach(var (a, b) in m.mesh.cut(m.world, z))
					sb.AppendFormat(CultureInfo.InvariantCulture, "M{0} {1}L{2} {3}", a.X, a.Y, b.X, b.Y);
			var bytes = Encoding.UTF8.GetBytes(sb.Append("\"/></svg>").ToString());
			debugDump.Write(bytes, (uint)bytes.Length);
		}

		void iRenderView.PickInitialize(PickerDelegate sink) => m_picker = sink;

		/// <summary>
		/// The model under the pixel, and the point on it in its file's coordinates. The camera works
		/// in scene units, half the work area's height each, as ShowSlice's heights.
		/// </summary>
		bool pick(CPoint pt, out EngineModel model, out Vector3 local)
		{
			var inv = Matrix.Invert(Matrix.CreateScale(2 / (float)m_workArea.z) * m_world * m_view * m_proj);
			float x = 2 * (pt.x + .5f) / m_size.x - 1, y = 1 - 2 * (pt.y + .5f) / m_size.y;
			Func<float, Vector3> unproject = z => {
				var v = Vector4.Transform(new Vector4(x, y, z, 1), inv);
				return new Vector3(v.X, v.Y, v.Z) / v.W;
			};
			var near = unproject(0);
			var ray = new Ray(near, Vector3.Normalize(unproject(1) - near));
			model = null;
			local = Vector3.Zero;
			float best = float.MaxValue;
			foreach(var m in models()) {
				if(m.mesh.hit(m.world, ray, out float d, out Vector3 p) && d < best) {
					best = d;
					model = m;
					local = p;
				}
			}
			return model != null;
		}

		void iRenderView.PickSetPoint(ref CPoint pt)
		{
			var hit = pick(pt, out EngineModel m, out _);
			m_picker?.Invoke(ref pt, hit ? ePickResult.PickedModel : ePickResult.PickedNothing, m);
		}

		/// <summary>
		/// One layer per layer thickness from the build plate to the top of the models.
		/// </summary>
		void iRenderView.StartSlicing(ref sSlicingParams parameters, ProgressDelegate progress, IAwaiter awaiter, out ITask ppNewTask)
		{
			var p = parameters;
			var all = models();
			var wa = m_workArea;
			layersPerMm = (float)p.resolution.z;
			ppNewTask = EngineTask.run(awaiter, ct => {
				var b = all.Select(m => m.mesh.bounds(m.world)).Aggregate(BoundingBox.CreateMerged);
				int count = (int)Math.Ceiling((b.Max.Z - plateZ) * p.resolution.z - 1e-3);
				for(int l = 1; l <= count; l++) {
					ct.ThrowIfCancellationRequested();
					progress?.Invoke((double)l / count);
				}
				Func<Vector3, CPoint> px = v => new CPoint((int)((v.X + wa.x / 2) * p.resolution.x), (int)((v.Y + wa.y / 2) * p.resolution.y));
				return new EngineLayers(new sLayersMetadata {
					cbStruct = System.Runtime.InteropServices.Marshal.SizeOf<sLayersMetadata>(),
					width = (int)Math.Round(wa.x * p.resolution.x),
					height = (int)Math.Round(wa.y * p.resolution.y),
					totalLayers = count,
					beginXy = px(b.Min),
					endXy = px(b.Max),
					endLayer = count - 1,
					resolution = p.resolution,
					workAreaSize = wa,
					nominalLayerMicrons = (int)Math.Round(1000 / p.resolution.z),
					antiAliasing = p.aa,
				});
			});
		}

		int iRenderView.loadLayers(iLayersArchive archive, out iLayers ppRes)
		{
			var meta = new sLayersMetadata();
			ppRes = null;
			try {
				archive.readMetadata(ref meta);
			}
			catch(Exception ex) {
				return ex.HResult;
			}
			ppRes = new EngineLayers(meta);
			return api.S_OK;
		}

		/// <summary>
		/// Triangles facing down, within 45° of straight down, need support unless they lie on the
		/// build plate. They get points about mmSupportedRadius apart, one at most in each cube of
		/// side mmSupportMinDistance. No set when nothing needs support.
		/// </summary>
		void iRenderView.FindUnsupportedAsync(ref sSupportParams parameters, string dbgDumpFolder, ProgressDelegate progress, IAwaiter awaiter, out ITask ppNewTask) =>
			ppNewTask = findUnsupported(models(), parameters, progress, awaiter);

		internal ITask findUnsupported(EngineModel[] all, sSupportParams p, ProgressDelegate progress, IAwaiter awaiter)
		{
			tipLength = p.mmStemBallConeLength;
			return EngineTask.run(awaiter, ct => {
				var pts = new List<SupportPoint>();
				var cells = new HashSet<(int, int, int)>();
				var cell = Math.Max(p.mmSupportMinDistance, .001f);
				for(int i = 0; i < all.Length; i++) {
					var m = all[i];
					var w = m.mesh.transformed(m.world).ToArray();
					for(int t = 0; t < w.Length; t += 3) {
						ct.ThrowIfCancellationRequested();
						Vector3 a = w[t], b = w[t + 1], c = w[t + 2], nrm = Vector3.Cross(b - a, c - a);
						if(nrm == Vector3.Zero || Vector3.Normalize(nrm).Z > -MathF.Sqrt(.5f) || Math.Min(a.Z, Math.Min(b.Z, c.Z)) <= plateZ + p.mmHeadRadius)
							continue;
						int n = (int)(Math.Max((b - a).Length(), (c - a).Length()) / Math.Max(p.mmSupportedRadius, .01f));
						for(int iu = 0; iu <= n; iu++)
							for(int iv = 0; iu + iv <= n; iv++) {
								float u = (iu + 1 / 3f) / (n + 1), v = (iv + 1 / 3f) / (n + 1);
								var at = a + (b - a) * u + (c - a) * v;
								if(cells.Add(((int)MathF.Floor(at.X / cell), (int)MathF.Floor(at.Y / cell), (int)MathF.Floor(at.Z / cell))))
									pts.Add(new SupportPoint(m.stencil, false, m.mesh.v[t] + (m.mesh.v[t + 1] - m.mesh.v[t]) * u + (m.mesh.v[t + 2] - m.mesh.v[t]) * v));
							}
					}
					progress?.Invoke((i + 1.0) / all.Length);
				}
				return pts.Count > 0 ? new EngineUnsupported(pts) : null;
			});
		}

		void iRenderView.ShowUnsupported(iUnsupportedSet us) { }

		/// <summary>
		/// The points found, but on the models skipped, which keep their points.
		/// </summary>
		void iRenderView.BuildSupportsAsync(iUnsupportedSet us, byte[] pSkipSupports, int nSkipSupports, ProgressDelegate progress, IAwaiter awaiter, out ITask ppNewTask)
		{
			var skip = pSkipSupports.Take(nSkipSupports).ToHashSet();
			var kept = m_supports?.points.Where(q => skip.Contains(q.model)) ?? Enumerable.Empty<SupportPoint>();
			var found = ((EngineUnsupported)us).points.Where(q => !skip.Contains(q.model));
			ppNewTask = EngineTask.run(awaiter, ct => {
				var s = new EngineSupports(this, kept.Concat(found));
				progress?.Invoke(1);
				lock(m_sync)
					m_supports = s;
				return s;
			});
		}

		void iRenderView.ShowSupports() { }

		void iRenderView.FlushSupports()
		{
			lock(m_sync)
				m_supports = null;
		}

		EngineSupports supportsToEdit()
		{
			lock(m_sync)
				return m_supports ??= new EngineSupports(this, Enumerable.Empty<SupportPoint>());
		}

		/// <summary>
		/// Model id's points become pts; the other models keep theirs.
		/// </summary>
		internal void setSupports(byte id, IEnumerable<SupportPoint> pts)
		{
			var s = supportsToEdit();
			lock(m_sync) {
				s.points.RemoveAll(q => q.model == id);
				s.points.AddRange(pts);
			}
		}

		/// <summary>
		/// Adds or removes a tip where the pixel meets a model; fails where it meets none.
		/// Removing takes the nearest tip of that model within mmSupportedRadius.
		/// </summary>
		int iRenderView.ManualSupport(ref CPoint pt, eManualSupportAction action, ref sSupportParams parameters, out eManualSupportResult result)
		{
			result = action.HasFlag(eManualSupportAction.Remove) ? eManualSupportResult.CursorRemoving : action.HasFlag(eManualSupportAction.Add) ? eManualSupportResult.CursorAdding : eManualSupportResult.CursorDefault;
			if(action.HasFlag(eManualSupportAction.Cancel))
				return api.S_OK;
			if(!pick(pt, out EngineModel m, out Vector3 local))
				return E_FAIL;
			if(!action.HasFlag(eManualSupportAction.Confirm))
				return api.S_OK;
			tipLength = parameters.mmStemBallConeLength;
			var pts = supportsToEdit().points;
			lock(m_sync) {
				if(!action.HasFlag(eManualSupportAction.Remove)) {
					pts.Add(new SupportPoint(m.stencil, true, local));
					return api.S_OK;
				}
				var r = parameters.mmSupportedRadius;
				var near = pts.Where(q => q.model == m.stencil && Vector3.Distance(q.local, local) <= r).OrderBy(q => Vector3.Distance(q.local, local)).ToList();
				if(near.Count == 0)
					return E_FAIL;
				pts.Remove(near[0]);
				return api.S_OK;
			}
		}

		/// <summary>
		/// Tips around the model where it crosses the height of the point hit, mmHorizontalSegment apart.
		/// </summary>
		int iRenderView.RingSupports(ref CPoint pt, ref sRingSupportParams parameters, string dbgDumpFolder)
		{
			if(!pick(pt, out EngineModel m, out Vector3 local))
				return E_FAIL;
			var inv = Matrix.Invert(m.world);
			var step = Math.Max(parameters.mmHorizontalSegment, .01f);
			var ring = new List<SupportPoint>();
			foreach(var (a, b) in m.mesh.cut(m.world, Vector3.Transform(local, m.world).Z))
				for(float f = 0; f < (b - a).Length(); f += step)
					ring.Add(new SupportPoint(m.stencil, true, Vector3.Transform(Vector3.Lerp(a, b, f / (b - a).Length()), inv)));
			var pts = supportsToEdit().points;
			lock(m_sync)
				pts.AddRange(ring);
			return api.S_OK;
		}

		/// <summary>
		/// The lattice is a mesh under the supports, and no mesh is drawn or sliced here.
		/// </summary>
		int iRenderView.BasePlateLattice(ref sBaseLatticeParams parameters) => api.S_OK;

		iSupportsSet iRenderView.getSupports() => m_supports;

		/// <summary>
		/// idRemap holds (new &lt;&lt; 8) | old ids; given one, the points of other ids are dropped.
		/// </summary>
		int iRenderView.loadSupportPoints(IStreamForRead stm, ushort[] idRemap, int idRemapLength, eLoadSupportFlags flags)
		{
			List<SupportPoint> pts;
			try {
				pts = SupportPoint.read(stm);
			}
			catch(Exception ex) {
				return ex.HResult;
			}
			if(idRemap != null)
				pts = pts.SelectMany(q => idRemap.Take(idRemapLength).Where(v => (byte)v == q.model).Select(v => q with { model = (byte)(v >> 8) })).ToList();
			lock(m_sync) {
				if(flags.HasFlag(eLoadSupportFlags.Append) && m_supports != null)
					m_supports.points.AddRange(pts);
				else
					m_supports = new EngineSupports(this, pts);
			}
			return api.S_OK;
		}
	}
}

/*
 * Wraps a native render view in a managed scene object. It maps each native model's pointer to its
 * managed Model. It forwards rendering, picking, slicing and support-generation calls to the
 * native iRenderView, and it saves and loads whole scenes. Support work runs in order:
 * FindUnsupportedAsync stores lastUnsupportedSet, BuildSupportsAsync turns it into supports, and
 * flushSupports releases both. Native models are released in lambdas posted to the iRenderThread
 * after they leave the map. A scene file is gzip data holding a length-prefixed binary XML header,
 * then one mesh per distinct path, then optional support points.
 */
namespace DallaNo.Interop
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.IO.Compression;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Xml;
	using System.Xml.Schema;
	using Microsoft.Xna.Framework;
	using Caliburn.Micro;
	using DallaNo.Print;
	using DallaNo.ViewModels;
	using DallaNo.ViewControllers;
	using System.Runtime.Serialization;

	class RenderView : iRenderViewThread
	{
		/// <summary>
		/// Keyed by the pointer MiscUtils.getUnknownPointer returns for each native model.
		/// AddModel, GetModel and the remove methods all compute the key the same way.
		/// </summary>
		readonly Dictionary<IntPtr, Model> m_dict = new Dictionary<IntPtr, Model>();
		readonly iRenderView i;
		public readonly CameraController camera;
		
		public RenderView(iRenderView impl)
		{
			i = impl;
			camera = new CameraController(i);
		}

		public int renderWidth => camera.renderWidth;
		public int renderHeight => camera.renderHeight;

		/// <summary>
		/// Header of a saved scene: one ModelState per model, the distinct mesh paths in the order
		/// their meshes follow in the stream, and whether support points follow the meshes.
		/// </summary>
		[DataContract]
		class SceneState
		{
			[DataMember]
			public ModelState[] models;

			[DataMember]
			public string[] paths;

			[DataMember]
			public bool hasSupports;

			[DataContract]
			public class ModelState
			{
				[DataMember]
				public string path;

				[DataMember]
				public Vector3 translate;

				[DataMember]
				public Quaternion rotate;

				[DataMember]
				public Vector3 scale;

				[DataMember]
				public Matrix defaultTransform;

				[DataMember]
				public byte id;

				[DataMember]
				public bool generateSupports = true;

				// Data contracts skip field initializers: a file written before generateSupports
				// existed still reads it as true.
				[OnDeserializing]
				void setDefaults(StreamingContext context) => generateSupports = true;

				/// <summary>
				/// Captures the model's transform parts and its stencil value. loadScene later
				/// pairs this saved id with the model's new stencil value so that support points
				/// can be remapped.
				/// </summary>
				public static ModelState fromModel(Model l)
				{
					var m = new ModelState();
					m.path = l.fullPath;
					var state = l.controller.state;
					m.translate = state.translate;
					m.rotate = state.rotate;
					m.scale = state.scale;
					m.defaultTransform = state.defaultTransform;
					m.id = l.nativeObject.GetStencilValue();
					m.generateSupports = l.generateSupports;
					return m;
				}

				/// <summary>
				/// Rebuilds the controller state from the four stored transform parts. The id and
				/// generateSupports are applied separately by loadScene.
				/// </summary>
				public ModelController.State toState()
				{
					return new ModelController.State(translate, rotate, scale, defaultTransform);
				}
			}
		}

		static readonly DataContractSerializer s_serializer = new DataContractSerializer(typeof(SceneState));
		/// <summary>
		/// The binary XML writer and reader replace each of these strings by its position in the
		/// list. Existing files only read correctly with the same order, so new names belong at the
		/// end.
		/// </summary>
		static readonly IXmlDictionary s_xmlDict = new XmlDict();

		class XmlDict : XmlDictionaryBase
		{
			protected override string[] getEntries()
			{
				return new[] {
					"RenderView.SceneState",
					"http://schemas.datacontract.org/2004/07/DallaNo.Interop",
					"http://www.w3.org/2001/XMLSchema-instance",
					"models",
					"RenderView.SceneState.ModelState",
					"defaultTransform",
					"http://schemas.datacontract.org/2004/07/Microsoft.Xna.Framework",
					"paths",
					"rotate",
					"scale",
					"translate",
					"path",
					"M11",
					"M12",
					"M13",
					"M14",
					"M21",
					"M22",
					"M23",
					"M24",
					"M31",
					"M32",
					"M33",
					"M34",
					"M41",
					"M42",
					"M43",
					"M44",
					"X",
					"Y",
					"Z",
					"W",
					"http://schemas.microsoft.com/2003/10/Serialization/Arrays",
					"string",
					"hasSupports",
					"id",
					"generateSupports",
				};
			}
		}

		/// <summary>
		/// Serializes into memory first because the byte length has to be written before the
		/// payload: a 4-byte length from BitConverter in machine byte order, then the binary XML.
		/// The checked cast throws OverflowException if the header exceeds the uint range.
		/// </summary>
		static void saveSceneState(Stream stm, SceneState ss)
		{
			using(MemoryStream ms = new MemoryStream()) {
				using(var writer = XmlDictionaryWriter.CreateBinaryWriter(ms, s_xmlDict, null, false)) {
					s_serializer.WriteObject(writer, ss);
					writer.Flush();
				}

				ms.rewind();
				byte[] sizeBytes = BitConverter.GetBytes(checked((uint)ms.Length));
				stm.write(sizeBytes);
				ms.CopyTo(stm);
			}
		}

		/// <summary>
		/// Delays between attempts in setFrontBufferAvailableImpl. After a failed first call it
		/// sleeps 100, 250 and then 600 ms, so it makes at most four calls over about 950 ms before
		/// giving up.
		/// </summary>
		static readonly TimeSpan[] s_tsRetryDelays = {
			TimeSpan.FromMilliseconds(100),
			TimeSpan.FromMilliseconds(250),
			TimeSpan.FromMilliseconds(600)
		};

		/// <summary>
		/// Turns layer callbacks into a 0 to 1 fraction. With 400 total layers, mul is 0.0025 and
		/// layer 200 reports 0.5. haveMetadata must arrive before haveLayer, or mul is still 0 and
		/// every report is 0.
		/// </summary>
		private class LayersReadProgress : iLayersReadProgress
		{
			private readonly Action<double> progressDelegate;
			float mul;

			public LayersReadProgress(Action<double> progressDelegate)
			{
				this.progressDelegate = progressDelegate;
			}

			void iLayersReadProgress.haveMetadata(ref sLayersMetadata metadata)
			{
				mul = 1f / metadata.totalLayers;
			}

			void iLayersReadProgress.haveLayer(int nLayer, eFrameKind kind)
			{
				progressDelegate(nLayer * mul);
			}
		}

		/// <summary>
		/// Reads the 4-byte length written by saveSceneState, then copies exactly that many bytes
		/// in 64 KiB chunks. A source such as GZipStream can return fewer bytes than asked, so the
		/// loop runs until remaining is 0 and throws on a zero read. Stopping at the length leaves
		/// the stream at the first mesh.
		/// </summary>
		static SceneState loadSceneState(Stream stm)
		{
			var sizeBytes = new byte[4];
			stm.read(sizeBytes);
			long remaining = BitConverter.ToUInt32(sizeBytes, 0);
			using(var ms = new MemoryStream()) {
				var chunk = new byte[0x10000];
				while(remaining > 0) {
					int count = stm.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
					if(count <= 0)
						throw new EndOfStreamException();
					ms.Write(chunk, 0, count);
					remaining -= count;
				}

				// GetBuffer avoids a copy, but its array can be longer than the data, so the count
				// is passed as ms.Length. Max quotas lift the reader's size limits.
				var buf = ms.GetBuffer();
				using(var reader = XmlDictionaryReader.CreateBinaryReader(buf, 0, (int)ms.Length, s_xmlDict, XmlDictionaryReaderQuotas.Max)) {
					return (SceneState)s_serializer.ReadObject(reader);
				}
			}

		}

		public iUnsupportedSet lastUnsupportedSet { get; private set; }
		public iSupportsSet supports { get; private set; }

		/// <summary>
		/// Starts from the configured support parameters and lets the support panel overlay either
		/// its manual or its automatic settings.
		/// </summary>
		sSupportParams constructParams(bool manual)
		{
			var sp = XmlConfig.instance.supports;
			var par = new sSupportParams(sp);
			var vm = SupportPanelVM.instance;
			if(manual) {
				vm.applyManual(ref par);
			}
			else {
				vm.applyAuto(ref par);
			}

			return par;
		}

		/// <summary>
		/// Starts native detection and binds the native ITask to the LongTask, returning before
		/// detection finishes. With raiseModels, each model that gets supports and whose Z differs
		/// from the base clearance is moved to that height first, with one render request if any
		/// model moved.
		/// </summary>
		void FindUnsupportedAsync(LongTask task, bool raiseModels)
		{
			if(m_dict.Count <= 0)
				throw new ApplicationException("Unable to generate the supports: no models are loaded");

			XmlConfig.reloadSupportsIfNeeded();
			sSupportParams par = constructParams(false);
			if(raiseModels) {
				var zClearance = XmlConfig.instance.supports.preprocess.mmBaseClearance;
				var modelMoved = false;
				foreach(var m in m_dict.Values) {
					if(m.generateSupports && m.controller.translate.Z != zClearance) {
						m.controller.translateToZ(zClearance);
						modelMoved = true;
					}
				}
				if(modelMoved)
					IoC.Get<iRenderThread>().requestRender();
			}
			i.FindUnsupportedAsync(ref par, XmlConfig.instance.supports.detection.dbgSaveUnsupportedLayers, task.progress, task, out ITask t);
			task.setStarted(t);
		}

		/// <summary>
		/// Releases the previous set first, so only one unsupported set is held at a time. The
		/// awaited result becomes lastUnsupportedSet, or null if it is not an iUnsupportedSet, and
		/// is then shown on the render thread.
		/// </summary>
		public async Task<iUnsupportedSet> FindUnsupportedAsync(Action<double> progress, bool raiseModels)
		{
			if(lastUnsupportedSet != null) {
				Utils.finalRelease(lastUnsupportedSet);
				lastUnsupportedSet = null;
			}
			var t = new LongTask();
			t.evtProgress += progress;
			FindUnsupportedAsync(t, raiseModels);
			var us = await t.Task;
			lastUnsupportedSet = us as iUnsupportedSet;
			ShowUnsupported(lastUnsupportedSet);
			return lastUnsupportedSet;
		}

		/// <summary>
		/// Hands the set to the native view on the render thread instead of the calling thread.
		/// </summary>
		public void ShowUnsupported(iUnsupportedSet us)
		{
			IoC.Get<iRenderThread>().post(() => {
				i.ShowUnsupported(us);
				return true;
			});
		}
		/// <summary>
		/// Needs a prior FindUnsupportedAsync. Models with generateSupports off are excluded by
		/// their stencil values, and the array is passed together with its length.
		/// </summary>
		public async Task<iSupportsSet> BuildSupportsAsync(Action<double> progress)
		{
			if(lastUnsupportedSet == null)
				throw new ApplicationException("Run FindUnsupportedAsync before BuildSupportsAsync");

			var t = new LongTask();
			t.evtProgress += progress;
			byte[] stencilsToExclude = m_dict.Values.Where(m => !m.generateSupports).Select(m => m.nativeObject.GetStencilValue()).ToArray();
			i.BuildSupportsAsync(lastUnsupportedSet, stencilsToExclude, stencilsToExclude.Length, t.progress, t, out ITask tsk);
			t.setStarted(tsk);
			var sp = await t.Task;
			supports = sp as iSupportsSet;
			return supports;
		}

		/// <summary>
		/// Shows supports in both the view and the panel, asks for a redraw, and notifies
		/// slice-preview and model listeners.
		/// </summary>
		public void ShowSupports()
		{
			i.ShowSupports();
			SupportPanelVM.instance.setSupportsVisible(true);
			IoC.Get<iRenderThread>().requestRender();
			RefreshSlicePreview.publish();
			ModelsChanged.publishOnGuiThread();
		}

		/// <summary>
		/// Clears the unsupported display first, then the native supports, then releases both
		/// managed results. After this, BuildSupportsAsync needs a new FindUnsupportedAsync.
		/// </summary>
		internal void flushSupports()
		{
			ShowUnsupported(null);
			i.FlushSupports();
			SupportPanelVM.instance.setSupportsVisible(false);
			if(lastUnsupportedSet != null) {
				Utils.finalRelease(lastUnsupportedSet);
				lastUnsupportedSet = null;
			}
			if(supports != null) {
				Utils.finalRelease(supports);
				supports = null;
			}
			RefreshSlicePreview.publish();
			ModelsChanged.publishOnGuiThread();
		}

		/// <summary>
		/// Returns false only when the panel has no manual action selected; every other path
		/// returns true. The mouse flags are combined with the panel's action, and exactly Confirm
		/// plus AddRing runs ring supports under a wait cursor.
		/// </summary>
		bool iRenderViewThread.manualSupport(CPoint cp, eManualSupportAction mouseAction)
		{
			var curAction = SupportPanelVM.manualSupportAction;
			if(curAction == eManualSupportAction.None)
				return false;

			mouseAction |= curAction;
			if(mouseAction == (eManualSupportAction.Confirm | eManualSupportAction.AddRing)) {
				using(MouseCursor.wait())
					RingSupports(cp);
				return true;
			}

			var par = constructParams(true);
			// DisableMerging is not passed to native code as a flag. Instead it raises
			// mmMinBranchZ to float.MaxValue, and the flag is then cleared from the action.
			if(mouseAction.HasFlag(eManualSupportAction.DisableMerging)) {
				par.mmMinBranchZ = float.MaxValue;
				mouseAction &= ~eManualSupportAction.DisableMerging;
			}
			int hr = i.ManualSupport(ref cp, mouseAction, ref par, out eManualSupportResult result);
			if(hr >= 0) {
				ModelsChanged.publishOnGuiThread();
			}
			else {
				// Failures during Preview are silent. Other failures are logged, and a dialog is
				// shown only when the debug setting is on.
				if(!mouseAction.HasFlag(eManualSupportAction.Preview)) {
					var err = api.exceptionFromHr(hr);
					Logger.logDebug(err, "Manual support failed");
					if(XmlConfig.instance.supports.misc.dbgMessageWhenManualAddFailed) {
						var vm = IoC.Get<MainWindowViewModel>();
						Execute.BeginOnUIThread(() => vm.reportError(err, "Manual support failed"));
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Takes its ring parameters and debug dump folder from config. A failing HRESULT throws
		/// through api.throwHr; on success the slice preview refreshes on the UI thread.
		/// </summary>
		private void RingSupports(CPoint cp)
		{
			var sp = XmlConfig.instance.supports;
			var par = new sSupportParams(sp);
			SupportPanelVM.instance.applyAuto(ref par);
			var par2 = new sRingSupportParams(sp);
			var dumpPath = sp.ringSupports.dbgDumpFolder;
			api.throwHr(i.RingSupports(ref cp, ref par2, dumpPath));
			RefreshSlicePreview.publishOnUIThread();
		}

		/// <summary>
		/// Returns null when there are no supports or when native saving reports failure.
		/// skipModelId names the model whose points are left out; getState and saveScene pass 255.
		/// </summary>
		public byte[] saveSupportPoints(byte skipModelId)
		{
			var sp = i.getSupports();
			if(sp == null)
				return null;

			var stm = new MemoryStream();
			using(var ws = new WriteStreamWrapper(stm)) {
				sp.savePoints(ws, skipModelId, out bool success);
				if(!success)
					return null;
			}

			return stm.ToArray();
		}

		/// <summary>
		/// With idRemap, native code gets its ushort entries and their count so saved points attach
		/// to renumbered models. Without it, native code gets a null array and a count of 0.
		/// supports is then re-read from the native view.
		/// </summary>
		public void loadSupportPoints(Stream stm, eLoadSupportFlags flags, ModelsIdRemap idRemap = null)
		{
			using(var sfr = new StreamForRead(stm))
			{
				int count = 0;
				ushort[] remap = null;
				if(idRemap != null)
				{
					remap = idRemap.ToArray();
					count = remap.Length;
				}

				api.throwHr(i.loadSupportPoints(sfr, remap, count, flags));

				supports = i.getSupports();
			}
		}

		/// <summary>
		/// Saves manual points only for models with generateSupports off, identified by stencil
		/// value. Returns null if there are no supports or saving fails; otherwise the stream is
		/// rewound for the caller.
		/// </summary>
		public MemoryStream saveManualSupports()
		{
			var sp = i.getSupports();
			if(sp == null)
				return null;

			var manuallySupported = new List<byte>();
			foreach(var m in m_dict.Values) {
				if(!m.generateSupports)
					manuallySupported.Add(m.nativeObject.GetStencilValue());
			}

			var stm = new MemoryStream();
			using(var ws = new WriteStreamWrapper(stm)) {
				var arr = manuallySupported.ToArray();
				sp.saveManualPoints(ws, arr, arr.Length, out bool success);
				if(!success)
					return null;
			}
			stm.rewind();
			return stm;
		}

		/// <summary>
		/// Builds the base lattice from config, throws on a failing HRESULT, and then shows
		/// supports and requests a redraw.
		/// </summary>
		public void BasePlateLattice()
		{
			var sp = XmlConfig.instance.supports;
			var baseParams = new sBaseLatticeParams(sp);

			api.throwHr(i.BasePlateLattice(ref baseParams));
			i.ShowSupports();

			IoC.Get<iRenderThread>().requestRender();
		}

		/// <summary>
		/// Updates the camera at once on the calling thread and passes the size to the render
		/// thread; the native resize is done in setPixelSizeImpl. camera.query runs on both paths.
		/// </summary>
		public void SetPixelSize(int x, int y)
		{
			camera.setPixelSize(x, y);
			thread.setPixelSize(x, y);
			camera.query();
		}

		void iRenderViewThread.setPixelSizeImpl(int x, int y)
		{
			i.SetPixelSize(x, y);
			camera.query();
		}

		public void SetFrontBufferAvailable(bool available)
		{
			thread.setFrontBufferAvailable(available);
		}

		/// <summary>
		/// Retries with the delays in s_tsRetryDelays, blocking the calling thread. If the last
		/// retry still fails, the exception from that HRESULT is logged and thrown.
		/// </summary>
		void iRenderViewThread.setFrontBufferAvailableImpl(bool available)
		{
			int result = i.SetFrontBufferAvailable(available);
			if(result >= 0)
				return;

			foreach(var delay in s_tsRetryDelays) {
				Thread.Sleep(delay);
				result = i.SetFrontBufferAvailable(available);
				if(result >= 0)
					return;
			}

			var ex = api.exceptionFromHr(result);
			Logger.logError(ex, "iRenderView.SetFrontBufferAvailable failed");
			throw ex;
		}

		int iRenderViewThread.GetBackBuffer(out IntPtr pSurface)
		{
			return i.GetBackBuffer(out pSurface);
		}

		int iRenderViewThread.BeginRender()
		{
			return i.BeginRender();
		}

		eFrameResult iRenderViewThread.GetFrame()
		{
			i.GetFrame(out eFrameResult result);
			return result;
		}
		public int ModelsCount => m_dict.Count;
		public IEnumerable<Model> Models()
		{
			return m_dict.Values;
		}

		/// <summary>
		/// Returns null for a null model and for one that is not in the map.
		/// </summary>
		public Model GetModel(iModel model)
		{
			if(model == null)
				return null;

			IntPtr ptr = MiscUtils.getUnknownPointer(model);
			if(true == m_dict.TryGetValue(ptr, out Model result))
				return result;

			return null;
		}

		/// <summary>
		/// After adding, lists all native models and wraps each one whose pointer is not yet
		/// mapped. The last newly mapped model is selected and returned; if none is new, null is
		/// selected and returned.
		/// </summary>
		public Model AddModel(iModel model)
		{
			i.AddModel(model);
			i.ListModels(out iModel[] arr);
			Model m = null;
			foreach(var jm in arr) {
				var ptr = MiscUtils.getUnknownPointer(jm);
				if(m_dict.ContainsKey(ptr))
					continue;

				m = new Model(jm);
				m_dict[ptr] = m;
			}

			IoC.Get<iSelectionController>().selectModel(m);
			ModelsChanged.publishOnGuiThread();
			return m;
		}

		[SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
		public void AutoPositionModel(Model m)
		{
			if(ModelsCount <= 1)
				return;

			var layout = XmlConfig.instance.automaticLayout;
			var clearance = layout.mmClearance;
			var hr = i.AutoPositionModel(m.nativeObject, out Matrix transform, clearance);
			api.throwHr(hr);
			if(hr == api.S_OK) // did modify
				m.controller.SetAbsoluteTransform(transform);
		}

		/// <summary>
		/// Case-insensitive match. When several models share a file, it returns the first one in
		/// map order.
		/// </summary>
		public Model tryFindByPath(string path)
		{
			return m_dict.Values.FirstOrDefault(model => model.fullPath.Equals(path, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Order matters: the stencil id is read before the native removal, the remaining models'
		/// support points are saved without that id, and then supports are flushed. Selection moves
		/// to the first remaining model only if the removed one was selected. The native object is
		/// released on the render thread after it has left both the map and the view.
		/// </summary>
		public Model RemoveModel(Model m)
		{
			var jm = m.nativeObject;
			m_dict.Remove(MiscUtils.getUnknownPointer(jm));
			byte id = jm.GetStencilValue();
			i.RemoveModel(jm);

			if(ModelsCount > 0)
				SupportsRestoreController.instance.saveSupportPoints(id);

			flushSupports();

			Model res;
			var selection = IoC.Get<iSelectionController>();
			if(selection.selectedModel != m) {
				res = selection.selectedModel;
			}
			else {
				if(ModelsCount > 0)
					res = m_dict.Values.First();
				else
					res = null;
				selection.selectModel(res);
			}

			MouseController.instance.removingModel(m);
			thread.post(() => {
				Utils.finalRelease(jm);
				return true;
			});
			ModelsChanged.publishOnGuiThread();
			return res;
		}

		/// <summary>
		/// Unknown keys are skipped. Each model leaves the mouse controller, the map and the native
		/// view at once, while the native releases are batched into one render-thread post.
		/// Supports are not flushed here, unlike in RemoveModel.
		/// </summary>
		public void RemoveModels(IEnumerable<IntPtr> keys)
		{
			var selection = IoC.Get<iSelectionController>();
			Model selected = selection.selectedModel;
			List<iModel> nativeObjects = new List<iModel>(keys.Count());
			bool removingSelection = false;
			foreach(IntPtr k in keys) {
				Model m = m_dict.GetValueOrDefault(k);
				if(m == null)
					continue;

				MouseController.instance.removingModel(m);
				if(m == selected)
					removingSelection = true;

				iModel native = m.nativeObject;
				m_dict.Remove(MiscUtils.getUnknownPointer(native));
				i.RemoveModel(native);
				nativeObjects.Add(native);
			}

			if(removingSelection) {
				if(ModelsCount > 0)
					selection.selectModel(m_dict.Values.First());
				else
					selection.selectModel(null);
			}

			thread.post(() => {
				foreach(iModel jm in nativeObjects)
					Utils.finalRelease(jm);

				return true;
			});
			ModelsChanged.publishOnGuiThread();
		}

		/// <summary>
		/// Works from the native list rather than the map, so native models that have no managed
		/// entry are removed too.
		/// </summary>
		public void RemoveAllModels()
		{
			i.ListModels(out iModel[] all);
			foreach(var m in all)
				i.RemoveModel(m);

			m_dict.Clear();
			IoC.Get<iSelectionController>().selectModel(null);
			flushSupports();
			MouseController.instance.removingAllModels();
			thread.post(() => {
				foreach(var m in all)
					Utils.finalRelease(m);

				return true;
			});
			ModelsChanged.publishOnGuiThread();
		}
		public BoundingBox GetModelsBounds(eBoundsFlags flags)
		{
			i.GetModelsBounds(flags, out BoundingBox bounds);
			return bounds;
		}

		public float GetHeightFromBuildPlate()
		{
			i.GetHeightFromBuildPlate(out var height);
			return height;
		}

		/// <summary>
		/// Resolved through IoC on every access.
		/// </summary>
		private iRenderThread thread => IoC.Get<iRenderThread>();

		void iRenderViewThread.slicePreview(float height, bool cutBottomHalf, IStreamForWrite debugDump)
		{
			i.ShowSlice(height, cutBottomHalf, debugDump);
		}

		public void ShowSlice(float height, bool cutBottomHalf, IStreamForWrite debugDump)
		{
			Logger.Debug("RenderView.ShowSlice( {0} )", height);
			thread.slicePreview(height, cutBottomHalf, debugDump);
		}

		/// <summary>
		/// Uses the same render-thread slicePreview path as ShowSlice, with fixed arguments.
		/// </summary>
		public void HideSlicePreview()
		{
			Logger.Debug("RenderView.HideSlicePreview");
			thread.slicePreview(1.01f, false, null);
		}

		public void PickInitialize(PickerDelegate sink)
		{
			i.PickInitialize(sink);
		}

		void iRenderViewThread.PickSetPoint(CPoint pt)
		{
			i.PickSetPoint(ref pt);
		}

		/// <summary>
		/// Fills slicing parameters from settings. Missing edge colors fall back to
		/// sEdgeColors.disabled, colorTopOnly copies the profile's bottomLayers into the edges, and
		/// the extra-exposure flag chooses IncludeBodies or OnlyTips. Returns once native slicing
		/// has started.
		/// </summary>
		public void StartSlicing(Vector3D resolution, byte aa, LongTask task)
		{
			sSlicingParams p = default(sSlicingParams);
			p.distortion = Settings.instance.getDistortionParams();
			p.zScaleCompensation = Settings.instance.scaleAdjustments.z;

			p.aa = aa;
			p.resolution = resolution;

			var profile = Settings.instance.printProfile.profile;
			p.edges = profile.misc.edges != null ? profile.misc.edges : sEdgeColors.disabled;
			if(profile.misc.colorTopOnly)
				p.edges.nBottomLayers = profile.misc.bottomLayers;

			p.supportTipSlicing = (profile.misc.extraExposureAppliesToBodies)
				? eSupportTipSlicing.IncludeBodies
				: eSupportTipSlicing.OnlyTips;

			i.StartSlicing(ref p, task.progress, task, out ITask tsk);
			task.setStarted(tsk);
		}
		/// <summary>
		/// Reads the first two bytes and rewinds. "PK", the zip signature, is read as a layers
		/// archive and returned as Layers. 0x1f 0x8b, the gzip signature, is loaded as a scene that
		/// replaces the current models and returns null. Anything else throws.
		/// </summary>
		public async Task<object> loadSolusFile(string path, Action<double> progressDelegate)
		{
			using(var fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
				var b = new byte[2];
				{
					var count = fs.Read(b, 0, 2);
					if(2 != count)
						throw new EndOfStreamException();

					fs.rewind();
				}

				if(b[0] == 'P' && b[1] == 'K') {
					iLayers jL;
					using(var la = new LayersArchive(fs, new LayersReadProgress(progressDelegate)))
						api.throwHr(i.loadLayers(la, out jL));

					return new Layers(jL);
				}
				if(b[0] == 0x1f && b[1] == 0x8b) {
					await loadScene(fs, progressDelegate, false);
					return null;
				}

				throw new ArgumentException("Unexpected Solus file format, probably corrupt.");
			}
		}
		/// <summary>
		/// Loads a scene file in merge mode, keeping the current models.
		/// </summary>
		public async Task mergeScene(string path, Action<double> progressDelegate)
		{
			using(var fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
				await loadScene(fs, progressDelegate, true);
			}
		}
		public void SetWorkAreaSize(Vector3D vaSize)
		{
			i.SetWorkAreaSize(ref vaSize);
		}

		/// <summary>
		/// Uses support points already saved by SupportsRestoreController when present; otherwise
		/// it takes the current points with skip id 255.
		/// </summary>
		internal DallaNo.ViewModels.SceneState getState()
		{
			var models = m_dict.Values.Select(m=>m.state);
			var supps = SupportsRestoreController.savedPoints;
			if(supps == null)
				supps = saveSupportPoints(255);

			return new DallaNo.ViewModels.SceneState(models, supps);
		}

		/// <summary>
		/// ToDictionary throws if two states share the same unknown pointer.
		/// </summary>
		static Dictionary<IntPtr, Model.State> dict(IEnumerable<Model.State> models)
		{
			return models.ToDictionary(ms => ms.unknown);
		}

		/// <summary>
		/// Reconciles the live scene with a snapshot. Models missing from the map are reloaded from
		/// their paths, and their state is also filed under the new pointer. Models absent from the
		/// snapshot are removed, and every mapped model then gets its saved state. Supports are
		/// rebuilt last from the snapshot's points.
		/// </summary>
		public async Task restoreState(DallaNo.ViewModels.SceneState s)
		{
			var modelStates = dict(s.modelStates);
			var mainWindow = IoC.Get<iMainWindowVM>();
			var modelsSource = s.modelStates.Select(ms => ms.unknown).ToHashSet();
			// Taken before any loading, so models loaded below are never candidates for removal.
			var modelsDest = m_dict.Keys.ToHashSet();
			modelsSource.ExceptWith(m_dict.Keys);
			foreach(var fileId in modelsSource) {
				var ms = modelStates[fileId];
				var id = await mainWindow.loadModel(ms.fullPath);
				if(id != IntPtr.Zero)
					modelStates[id] = modelStates[fileId];
			}

			modelsDest.ExceptWith(s.modelStates.Select(ms => ms.unknown));
			RemoveModels(modelsDest);
			foreach(var kvp in m_dict) {
				if(!modelStates.TryGetValue(kvp.Key, out var ms))
					continue;

				kvp.Value.state = ms;
			}

			// The moves above kept the points of the supports shown; the entry's own replace them.
			SupportsRestoreController.drop();
			flushSupports();
			if(s.supportPoints.notEmpty()) {
				using(var stm = MiscUtils.readStream(s.supportPoints))
					await restoreSupports(stm, eLoadSupportFlags.None, null);
			}
		}

		/// <summary>
		/// Returns false for a null stream. Otherwise it runs a fresh detection without raising
		/// models, ignoring progress, and loads the points only after detection completes.
		/// </summary>
		async Task<bool> restoreSupports(Stream stm, eLoadSupportFlags flags, ModelsIdRemap idRemap)
		{
			if(stm == null)
				return false;

			Action<double> progress = (double val) => {};
			await FindUnsupportedAsync(progress, false);
			loadSupportPoints(stm, flags, idRemap);
			return true;
		}

		/// <summary>
		/// Writes the header, then each distinct path's mesh once (case-insensitive, using the last
		/// model seen for that path), then the support points if any exist. Progress is split
		/// evenly: with 4 paths, mesh 2 reports 0.5 + val × 0.25.
		/// </summary>
		public void saveScene(string path, ProgressDelegate progress)
		{
			var s = new SceneState();
			s.models = m_dict.Values.Select(SceneState.ModelState.fromModel).ToArray();
			var unique = new Dictionary<string, iModel>(StringComparer.OrdinalIgnoreCase);
			foreach(var m in m_dict.Values)
				unique[m.fullPath] = m.nativeObject;

			s.paths = unique.Keys.ToArray();
			var sp = i.getSupports();
			if(sp != null)
				s.hasSupports = true;

			using(var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
				using(var gz = new GZipStream(fs, CompressionLevel.Optimal)) {
					saveSceneState(gz, s);
					// With no models the file ends after the header.
					if(s.paths.Length == 0)
						return;

					var progressMul = 1.0 / s.paths.Length;
					for(int i = 0; i < s.paths.Length; i++) {
						var fn = s.paths[i];
						var m = unique[fn];
						var progressAdd = progressMul * i;
						// progressAdd is a new local on each pass, so each lambda keeps its own
						// offset.
						ProgressDelegate prog = (double val) => progress(progressAdd + val * progressMul);
						saveMesh(gz, m, prog);
					}

					if(s.hasSupports) {
						using(var ws = new WriteStreamWrapper(gz))
							sp.savePoints(ws, 255, out bool ok);
					}
				}
			}
		}

		static void saveMesh(Stream stm, iModel m, ProgressDelegate progress)
		{
			using(var ws = new WriteStreamWrapper(stm))
				m.SaveMesh(ws, progress);
		}

		/// <summary>
		/// Puts the new id in the high byte and the old id in the low byte: old 3 and new 5 give
		/// 0x0503, which is 1283.
		/// </summary>
		static ushort remapValue(byte idOld, byte idNew)
		{
			return (ushort)((idNew << 8) | idOld);
		}

		/// <summary>
		/// Replace mode clears the scene first; merge mode keeps the existing models and counts
		/// them toward the limit. The render thread stays frozen while reading. Meshes are read in
		/// header path order from the same gzip stream, matching the order saveScene writes them.
		/// </summary>
		public async Task loadScene(Stream sourceStream, Action<double> progressDelegate, bool merge)
		{
			int originalModels = 0;
			if(merge)
				originalModels = ModelsCount;
			else
				RemoveAllModels();

			string supportsWarningMessage = null;
			using(var gz = new GZipStream(sourceStream, CompressionMode.Decompress))
			using(IoC.Get<iRenderThread>().freeze()) {
				var ss = loadSceneState(gz);
				if(ss.paths.Length == 0)
					return;

				// Model ids are stored in one byte. The limit of 254 keeps room for the value 255,
				// which saveSupportPoints and savePoints use as the "skip no model" id. For
				// example, 200 existing models plus 60 in the file gives 260, so the merge is
				// refused before any mesh is read.
				if(ss.models.Length + originalModels > 254)
					throw new ApplicationException("Unable to merge scene: maximum models count exceeded.");

				var pathToNativeObject = new Dictionary<string, iModel>(StringComparer.OrdinalIgnoreCase);
				var progressMul = 1.0 / ss.paths.Length;
				for(int i = 0; i < ss.paths.Length; i++) {
					var fn = ss.paths[i];
					var progressAdd = progressMul * i;
					ProgressDelegate prog = (double val) => progressDelegate(progressAdd + val * progressMul);
					pathToNativeObject[fn] = api.loadRawModel(IoC.Get<iWELLEVIOApp>(), gz, fn, prog);
				}

				ModelsIdRemap idRemap = new ModelsIdRemap();
				Action execute = ()=>{};
				foreach(var ms in ss.models) {
					var m = pathToNativeObject[ms.path];
					var model = AddModel(m);
					// Pairs the saved id with the stencil value the added model actually got, so
					// support points can be remapped.
					idRemap.Add(ms.id, model.nativeObject.GetStencilValue());
					execute += () => {
						model.controller.state = ms.toState();
						model.generateSupports = ms.generateSupports;
					};
				}

				// Applies all saved transforms and flags together on the UI thread, after every
				// model has been added.
				await Execute.OnUIThreadAsync(() => { execute(); return Task.CompletedTask; });
				if(ss.hasSupports) {
					// A support loading failure becomes a warning instead of failing the whole
					// load; supports are then flushed and the restore data dropped.
					try {
						await restoreSupports(gz, eLoadSupportFlags.UpgradeFormat, idRemap);
					}
					catch(Exception err) {
						supportsWarningMessage = "The supports were not loaded.\n" + ExceptionHandler.errorMessage(err);
					}
				}
			}

			// Runs after the gzip stream and the freeze have been disposed.
			await Execute.OnUIThreadAsync(async ()=>{
				if(supportsWarningMessage != null) {
					flushSupports();
					SupportsRestoreController.drop();
				}

				IoC.Get<iRenderThread>().requestRender();
				if(supportsWarningMessage != null)
					IoC.Get<MainWindowViewModel>().reportWarning(supportsWarningMessage);

				ModelsChanged.publishOnGuiThread();
			});
		}
	}
}

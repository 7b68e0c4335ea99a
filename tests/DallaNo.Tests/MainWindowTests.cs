using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Interop.Engine;
using DallaNo.LeftPanel.ViewModels.Supports;
using DallaNo.ViewControllers;
using DallaNo.ViewModels;
using Microsoft.Xna.Framework;
using Xunit;

namespace DallaNo.Tests
{
	public class MainWindowTests
	{
		const string tetrahedron = "solid t\n" +
			"facet normal 0 0 0\nouter loop\nvertex 0 0 0\nvertex 0 10 0\nvertex 10 0 0\nendloop\nendfacet\n" +
			"facet normal 0 0 0\nouter loop\nvertex 0 0 0\nvertex 10 0 0\nvertex 0 0 10\nendloop\nendfacet\n" +
			"facet normal 0 0 0\nouter loop\nvertex 0 0 0\nvertex 0 0 10\nvertex 0 10 0\nendloop\nendfacet\n" +
			"facet normal 0 0 0\nouter loop\nvertex 10 0 0\nvertex 0 10 0\nvertex 0 0 10\nendloop\nendfacet\nendsolid t\n";

		iWELLEVIOApp app;
		RenderView renderView;
		string stl;

		static MainWindowTests() => RuntimeHelpers.RunClassConstructor(typeof(PrintTests).TypeHandle);

		/// <summary>
		/// The engine stand-in with a 100 x 80 x 120 mm work area, its view, and an STL file.
		/// </summary>
		public MainWindowTests()
		{
			app = api.createApplication(new StreamForRead(new MemoryStream(Encoding.ASCII.GetBytes(
				"<config><model-config workArea=\"100 80 120\" slicing=\"1000 800\" supports=\"500 400\"/></config>"))));
			app.getModelConfig(out ModelConfig cfg);
			var config = cfg.asInterface();
			var rv = renderView = new RenderView(app.createRenderView(IntPtr.Zero));
			IoC.GetInstance = (t, key) => t == typeof(iModelConfig) ? config : t == typeof(RenderView) ? rv : null;
			stl = Path.Combine(Directory.CreateTempSubdirectory().FullName, "part.STL");
			File.WriteAllText(stl, tetrahedron);
		}

		/// <summary>
		/// As MainWindowViewModel.loadModel does, with the default transform.
		/// </summary>
		Model load()
		{
			var m = new Model(api.loadModel(app, stl, p => { }));
			transform(() => DefaultTransform.setDefaulTransform(m));
			return m;
		}

		/// <summary>
		/// A transform ends in RenderView.GetModel, whose COM pointer (Marshal.GetIUnknownForObject)
		/// Linux lacks: there the call stops short, after the controller has taken the new values.
		/// </summary>
		static void transform(System.Action act)
		{
			try { act(); }
			catch (PlatformNotSupportedException) when (!OperatingSystem.IsWindows()) { }
		}

		static void near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).Length() < 1e-3, $"{expected} != {actual}");

		[Fact]
		public void modelIsMovedRotatedAndScaled()
		{
			var c = load().controller;
			transform(() => c.translate = new Vector3(5, -3, 2));
			transform(() => c.rotate = new Vector3(30, 20, -40));
			transform(() => c.scaleComponents = new Vector3(200, 100, 50));
			Assert.Equal(100, c.scaleUniversal, 3);

			// The uniform scale keeps the proportions; a mouse drag stops at the work area.
			transform(() => c.scaleUniversal = 200);
			near(new Vector3(400, 200, 100), c.scaleComponents);
			transform(() => c.mouseMove(new Vector3(100, 0, -500)));
			Assert.Equal(new Vector3(50, -3, -60), c.translate);
		}

		[Fact]
		public void restoredStateUndoesTheEdits()
		{
			var model = load();
			var c = model.controller;
			var before = c.state;
			transform(() => c.translate = new Vector3(5, 6, 7));
			transform(() => c.rotate = new Vector3(0, 0, 90));
			transform(() => c.resetScale());
			transform(() => c.scaleUniversal = 50);
			var after = c.state;

			transform(() => c.state = before);
			Assert.Equal((Vector3.Zero, Vector3.One * 100), (c.translate, c.scaleComponents));
			near(Vector3.Zero, c.rotate);
			transform(() => c.state = after);
			Assert.Equal((new Vector3(5, 6, 7), Vector3.One * 50), (c.translate, c.scaleComponents));
			near(new Vector3(0, 0, 90), c.rotate);

			// A snapshot of another file's model is refused.
			Assert.Throws<ArgumentException>(() => model.state = new Model.State(IntPtr.Zero, stl + ".other", before));
		}

		[Fact]
		public void duplicateTakesTheOriginalsShapeButNotItsPlace()
		{
			var orig = load();
			transform(() => orig.controller.translate = new Vector3(10, 0, 0));
			transform(() => orig.controller.rotate = new Vector3(90, 0, 0));
			transform(() => orig.controller.scaleUniversal = 150);
			// The copy is another instance of the same mesh; Model.state would add the COM pointer.
			var copy = load();
			transform(() => copy.restorePartialState(new Model.State(IntPtr.Zero, orig.fullPath, orig.controller.state)));
			Assert.Equal(Vector3.Zero, copy.controller.translate);
			near(new Vector3(90, 0, 0), copy.controller.rotate);
			Assert.Equal(150, copy.controller.scaleUniversal, 3);
		}

		[Fact]
		public void pasteTakesExistingStlPathsOnly()
		{
			// Its constructor starts the clipboard monitor, a window.
			var cp = (CopyPasteVM)RuntimeHelpers.GetUninitializedObject(typeof(CopyPasteVM));
			cp.setRenderView(renderView);
			string dir = Path.GetDirectoryName(stl);
			File.WriteAllText(Path.Combine(dir, "part.obj"), tetrahedron);

			var got = cp.getDroppedModels(new[] {
				Path.Combine(dir, "sub", "..", "part.STL"), Path.Combine(dir, "missing.stl"),
				Path.Combine(dir, "part.obj"), "part.STL", "not\0a path" });
			Assert.Equal(new[] { stl }, got.Select(u => u.get2));
		}

		[Fact]
		public void relativeNameOnTheCommandLineLoads()
		{
			var cwd = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Path.GetDirectoryName(stl);
			var files = CommandLine.filesIn(new[] { "-developer", "part.STL" });
			Environment.CurrentDirectory = cwd;
			// OnViewLoaded hands them to handleDroppedFiles, which pastes those getDroppedModels takes.
			var cp = (CopyPasteVM)RuntimeHelpers.GetUninitializedObject(typeof(CopyPasteVM));
			cp.setRenderView(renderView);
			Assert.Equal(new[] { stl }, cp.getDroppedModels(files).Select(u => u.get2));
		}

		/// <summary>
		/// Edit ▸ Undo (UndoRedoVM) runs RenderView.restoreState: the points a move kept are not left to restore.
		/// The model stays out of the scene (RenderView.AddModel keys it by its COM pointer, which Linux lacks),
		/// so the entry restored holds no model and no supports.
		/// </summary>
		[Fact]
		public async Task undoLeavesNoRestorePending()
		{
			var c = load().controller;
			var before = renderView.getState();
			// The stand-in's points: a count, then 14 bytes each.
			var points = new byte[18];
			points[0] = 1;
			renderView.loadSupportPoints(new MemoryStream(points), eLoadSupportFlags.None);
			transform(() => c.translate = new Vector3(3, 0, 0));
			Assert.True(SupportsRestoreController.needRestore);

			// What the undo meets besides the engine: the selection, a render thread that drops its work, events, the support panel.
			var toolbar = (LeftToolbarVM)RuntimeHelpers.GetUninitializedObject(typeof(LeftToolbarVM));
			var panel = (LeftPanelController)RuntimeHelpers.GetUninitializedObject(typeof(LeftPanelController));
			typeof(LeftToolbarVM).GetProperty("controller").SetValue(toolbar, panel);
			typeof(LeftPanelController).GetProperty("supports").SetValue(panel, RuntimeHelpers.GetUninitializedObject(typeof(SupportPanelVM)));
			var objects = new object[] { new SelectionController(), DispatchProxy.Create(typeof(iRenderThread), typeof(Ignore)), new EventAggregator(), toolbar };
			var fallback = IoC.GetInstance;
			IoC.GetInstance = (t, key) => objects.FirstOrDefault(t.IsInstanceOfType) ?? fallback(t, key);
			await renderView.restoreState(before);
			Assert.False(SupportsRestoreController.needRestore);
			Assert.Null(renderView.saveSupportPoints(255));
		}

		public class Ignore : DispatchProxy
		{
			protected override object Invoke(MethodInfo method, object[] args) => null;
		}

		/// <summary>
		/// Supports ▸ Generate (MainWindowViewModel.menuGenerateSupports) runs RenderView.FindUnsupportedAsync, which needs
		/// models in the scene (RenderView.AddModel keys them by their COM pointer, which Linux lacks).
		/// What runs here is its refusal of an empty scene, which menuGenerateSupports reports.
		/// </summary>
		[Fact]
		public async Task generateSupportsOnAnEmptySceneIsRefused()
		{
			var ex = await Assert.ThrowsAsync<ApplicationException>(() => renderView.FindUnsupportedAsync(_ => { }, true));
			Assert.Equal("Unable to generate the supports: no models are loaded", ex.Message);
		}

		/// <summary>
		/// The left panel: Reset on the supports tab shows normal touch points again, and a cursor key with no model
		/// selected moves nothing.
		/// </summary>
		[Fact]
		public void leftPanelResetAndCursorKeyWithoutAModel()
		{
			var tab = new SupportPanelTabVM(new EntryBase[0]) { touchPointBalls = true };
			var told = new List<string>();
			tab.PropertyChanged += (s, e) => told.Add(e.PropertyName);
			tab.actReset();
			Assert.Equal(("Normal Touch Points", true), (tab.touchPointLabel, told.Contains("touchPointLabel")));

			var panel = (LeftPanelController)RuntimeHelpers.GetUninitializedObject(typeof(LeftPanelController));
			var cursorMove = typeof(LeftPanelController).GetMethod("cursorMove");	// takes WPF's Key
			cursorMove.Invoke(panel, new[] { Enum.ToObject(cursorMove.GetParameters()[0].ParameterType, 23) });	// Key.Left
		}

		[Fact]
		public void cameraResetGivesThePresetMatrices()
		{
			var view = (iRenderView)new EngineView(new Vector3D(100, 80, 120));
			var camera = new CameraController(view);
			camera.setPixelSize(800, 600);
			camera.reset(eCameraPreset.Default);
			view.GetViewTransforms(out var world, out var v, out var proj);
			Assert.Equal(Matrix.Identity, world);
			// From (0, -5, 1.5) towards the middle of the work area, in perspective.
			near(Vector3.Zero, Vector3.Transform(new Vector3(0, -5, 1.5f), v));
			near(new Vector3(0, 0, new Vector3(0, -5, 1.5f).Length()), Vector3.Transform(Vector3.Zero, v));
			Assert.Equal((1f, 0f), (proj.M34, proj.M44));

			// Orbit and pan, then reset: the same matrices again.
			camera.rotateModel(0.5f, 0.3f);
			camera.rotateCamera(0.1f, 0.05f);
			view.GetViewTransforms(out var w1, out var v1, out _);
			Assert.NotEqual((world, v), (w1, v1));
			camera.reset(eCameraPreset.Default);
			view.GetViewTransforms(out var w2, out var v2, out var p2);
			Assert.Equal((world, v, proj), (w2, v2, p2));

			// The other presets are orthographic: the top one looks down from (0, 0, 3.5).
			camera.reset(eCameraPreset.Top);
			view.GetViewTransforms(out _, out var vTop, out var pTop);
			near(Vector3.Zero, Vector3.Transform(new Vector3(0, 0, 3.5f), vTop));
			Assert.Equal((0f, 1f), (pTop.M34, pTop.M44));
		}
	}
}

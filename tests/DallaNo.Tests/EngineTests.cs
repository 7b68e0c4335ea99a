using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Caliburn.Micro;
using DallaNo.Interop;
using Microsoft.Xna.Framework;
using Xunit;

namespace DallaNo.Tests
{
	/// <summary>
	/// The engine boundary with the stand-in engine behind it. RenderView.AddModel keys models by
	/// Marshal.GetIUnknownForObject, which Linux lacks, so the tests stop short of it.
	/// </summary>
	[Collection("Dialogs")]
	public class EngineTests
	{
		// Settings' types name WPF ones: PrintTests makes those loadable.
		static EngineTests() => RuntimeHelpers.RunClassConstructor(typeof(PrintTests).TypeHandle);

		internal static iWELLEVIOApp app()
		{
			var xml = "<config><model-config workArea=\"80 45 80\" slicing=\"1920 1080\" supports=\"960 540\"/></config>";
			return api.createApplication(new StreamForRead(new MemoryStream(Encoding.UTF8.GetBytes(xml))));
		}

		/// <summary>
		/// An ASCII STL of a tetrahedron spanning (0, 0, z0) to (10, 20, z1).
		/// </summary>
		internal static string writeStl(float z0, float z1)
		{
			var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "part.stl");
			var v = new[] { $"0 0 {z0}", $"10 0 {z0}", $"0 20 {z0}", $"0 0 {z1}" };
			var sb = new StringBuilder("solid part\n");
			foreach(var f in new[] { (0, 2, 1), (0, 1, 3), (1, 2, 3), (0, 3, 2) })
				sb.Append($"facet normal 0 0 0\nouter loop\nvertex {v[f.Item1]}\nvertex {v[f.Item2]}\nvertex {v[f.Item3]}\nendloop\nendfacet\n");
			File.WriteAllText(path, sb.Append("endsolid part\n").ToString());
			return path;
		}

		[Fact]
		public void stlIsLoadedAndItsBoundsReadBack()
		{
			var path = writeStl(2, 7);
			var model = new Model(api.loadModel(app(), path, _ => { }));
			Assert.Equal(path, model.fullPath);
			Assert.Equal(new BoundingBox(new Vector3(0, 0, 2), new Vector3(10, 20, 7)), model.RawBounds);
		}

		[Fact]
		public async Task sceneIsSavedAndOpenedBack()
		{
			var a = app();
			var view = a.createRenderView(IntPtr.Zero);
			var rv = new RenderView(view);
			var native = api.loadModel(a, writeStl(2, 7), _ => { });
			view.AddModel(native);
			var model = new Model(native);
			// Linux has no GetIUnknownForObject for RenderView.AddModel: the model goes in its table here.
			var models = (Dictionary<IntPtr, Model>)typeof(RenderView).GetField("m_dict", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rv);
			models.Add(1, model);
			var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "scene.solus");
			rv.saveScene(file, _ => { });

			// Read as loadScene reads it, short of its render thread and AddModel.
			using var gz = new GZipStream(File.OpenRead(file), CompressionMode.Decompress);
			var ss = typeof(RenderView).GetMethod("loadSceneState", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { gz });
			var paths = (string[])ss.GetType().GetField("paths").GetValue(ss);
			Assert.Equal(new[] { model.fullPath }, paths);
			var back = new Model(api.loadRawModel(a, gz, paths[0], _ => { }));
			Assert.Equal(model.RawBounds, back.RawBounds);
			Assert.Equal(-1, gz.ReadByte());

			// A scene written before its models had generateSupports opens with supports for each.
			var serializer = (DataContractSerializer)typeof(RenderView).GetField("s_serializer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var xml = new StringBuilder();
			using(var w = XmlWriter.Create(xml))
				serializer.WriteObject(w, ss);
			var old = XDocument.Parse(xml.ToString());
			old.Descendants().Where(e => e.Name.LocalName == "generateSupports").Remove();
			var read = serializer.ReadObject(old.CreateReader());
			var state = ((Array)read.GetType().GetField("models").GetValue(read)).GetValue(0);
			Assert.True((bool)state.GetType().GetField("generateSupports").GetValue(state));

			// 255 models of one file are more than the ids allow: the scene is refused before its meshes are read.
			for(int id = 2; id <= 255; id++)
				models.Add(id, new Model(native));
			var crowded = file + ".255";
			rv.saveScene(crowded, _ => { });
			models.Clear();
			var thread = DispatchProxy.Create(typeof(iRenderThread), typeof(MainWindowTests.Ignore));
			IoC.GetInstance = (t, key) => t == typeof(iRenderThread) ? thread : null;
			var ex = await Assert.ThrowsAsync<ApplicationException>(() => rv.loadScene(File.OpenRead(crowded), _ => { }, true));
			Assert.Equal("Unable to merge scene: maximum models count exceeded.", ex.Message);
		}

		/// <summary>
		/// The tetrahedron stands on the build plate, at -40 mm, and is 11.5 mm tall.
		/// </summary>
		static async Task<(RenderView, Layers)> slice()
		{
			// As the start does.
			Settings.loadProfile();
			DallaNo.Print.Project.ProjectorModels.init(XmlConfig.instance.projectors.projectors);
			var a = app();
			var view = a.createRenderView(IntPtr.Zero);
			view.AddModel(api.loadModel(a, writeStl(-40, -28.5f), _ => { }));
			a.getModelConfig(out ModelConfig cfg);
			var rv = new RenderView(view);
			var task = new LongTask();
			rv.StartSlicing(cfg.asInterface().getResolution(false), 1, task);
			return (rv, new Layers((iLayers)await task.Task));
		}

		[Fact]
		public async Task slicingGivesTheLayerCountItsHeightImplies()
		{
			var (_, layers) = await slice();
			var um = Settings.instance.layerMicrons;
			Assert.Equal(um, layers.umLayerThickness);
			Assert.Equal((int)Math.Ceiling(11500.0 / um), layers.getLayersCount());
		}

		[Fact]
		public async Task slicedJobIsSavedAndOpenedBack()
		{
			var (rv, layers) = await slice();
			var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "job.solus");
			layers.save(file);
			var back = (Layers)await rv.loadSolusFile(file, _ => { });
			Assert.Equal(layers.getLayersCount(), back.getLayersCount());
			Assert.Equal(layers.umLayerThickness, back.umLayerThickness);
		}

		/// <summary>
		/// The render thread's pick with the camera as ViewController.reset sets it, on a 160 × 120 view.
		/// </summary>
		[Fact]
		public void defaultCameraPicksTheModelOnThePlate()
		{
			var a = app();
			var view = a.createRenderView(IntPtr.Zero);
			var model = api.loadModel(a, writeStl(-40, -28.5f), _ => { });
			view.AddModel(model);
			var rv = new RenderView(view);
			rv.camera.setPixelSize(160, 120);
			((iRenderViewThread)rv).setPixelSizeImpl(160, 120);
			rv.camera.reset(eCameraPreset.Default);
			var picked = new List<iModel>();
			PickerDelegate sink = (ref CPoint pt, ePickResult res, iModel m) => picked.Add(res == ePickResult.PickedModel ? m : null);
			rv.PickInitialize(sink);
			foreach(var pt in new[] { new CPoint(75, 96), new CPoint(85, 96), new CPoint(75, 104) })
				((iRenderViewThread)rv).PickSetPoint(pt);
			Assert.Equal(new[] { model, null, null }, picked);
		}

		[Fact]
		public async Task failingHresultComesBackAsAnException()
		{
			var dir = Directory.CreateTempSubdirectory().FullName;
			Assert.Throws<FileNotFoundException>(() => api.loadModel(app(), Path.Combine(dir, "missing.stl"), _ => { }));

			// A zip that holds no job: the engine's loadLayers fails, and RenderView throws.
			var file = Path.Combine(dir, "empty.solus");
			using(var zip = ZipFile.Open(file, ZipArchiveMode.Create))
				zip.CreateEntry("readme.txt");
			var rv = new RenderView(app().createRenderView(IntPtr.Zero));
			var ex = await Assert.ThrowsAnyAsync<Exception>(() => rv.loadSolusFile(file, _ => { }));
			Assert.Equal(new InvalidDataException().HResult, ex.HResult);
		}
	}
}

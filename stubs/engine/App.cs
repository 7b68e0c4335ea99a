// Stands in for the native engine: the application object and its models.
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DallaNo.Interop.Engine
{
	class EngineApp : iWELLEVIOApp
	{
		readonly ModelConfig m_cfg;

		/// <summary>
		/// The configuration XML holds, anywhere, &lt;model-config workArea="x y z" slicing="w h" supports="w h"/&gt;:
		/// the work area in mm and the pixels across it for slicing and for the supports.
		/// </summary>
		public EngineApp(IStreamForRead xml)
		{
			var e = XDocument.Load(new MemoryStream(readAll(xml))).Descendants("model-config").First();
			Func<string, double[]> nums = name => e.Attribute(name).Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			var wa = nums("workArea");
			m_cfg.workAreaSize = new Vector3D(wa[0], wa[1], wa[2]);
			var sl = nums("slicing");
			m_cfg.resolutionSlicing = new CPoint((int)sl[0], (int)sl[1]);
			var su = nums("supports");
			m_cfg.resolutionSupports = new CPoint((int)su[0], (int)su[1]);
		}

		internal static byte[] readAll(IStreamForRead s)
		{
			var ms = new MemoryStream();
			var b = new byte[0x10000];
			uint cb;
			do {
				s.Read(b, (uint)b.Length, out cb);
				ms.Write(b, 0, (int)cb);
			} while(cb > 0);
			return ms.ToArray();
		}

		void iWELLEVIOApp.getModelConfig(out ModelConfig cfg) => cfg = m_cfg;

		/// <summary>
		/// Only drawing uses the colours.
		/// </summary>
		void iWELLEVIOApp.updateModelColors(IStreamForRead baseStl) => readAll(baseStl);

		static int call(Action act)
		{
			try {
				act();
				return api.S_OK;
			}
			catch(Exception ex) {
				return ex.HResult;
			}
		}

		/// <summary>
		/// The build plate's mesh: read, though only drawing would use it.
		/// </summary>
		int iWELLEVIOApp.loadBaseModelImpl(IStreamForRead baseStl) => call(() => Mesh.parse("", readAll(baseStl), true, null));

		iRenderView iWELLEVIOApp.createRenderView(IntPtr hwnd) => new EngineView(m_cfg.workAreaSize);

		int iWELLEVIOApp.loadModel(string path, eLoadModelFlags flags, ProgressDelegate progress, out iModel model)
		{
			iModel m = null;
			int hr = call(() => m = new EngineModel(Mesh.parse(path, File.ReadAllBytes(path), !flags.HasFlag(eLoadModelFlags.DisableMeshRepair), progress)));
			model = m;
			return hr;
		}

		int iWELLEVIOApp.loadRawModel(IStreamForRead stm, string path, ProgressDelegate progress, out iModel model)
		{
			iModel m = null;
			int hr = call(() => m = new EngineModel(Mesh.read(path, stm, progress)));
			model = m;
			return hr;
		}
	}

	class EngineModel : iModel
	{
		internal readonly Mesh mesh;
		internal Matrix world = Matrix.Identity;
		internal byte stencil;
		internal EngineView view;

		public EngineModel(Mesh mesh)
		{
			this.mesh = mesh;
		}

		void iModel.GetFullPath(out string path) => path = mesh.path;

		/// <summary>
		/// An STL file doesn't tell its units.
		/// </summary>
		void iModel.GetStlProperties(out double pAutoScale, out eMeshUnits units)
		{
			pAutoScale = 1;
			units = eMeshUnits.Unknown;
		}

		void iModel.GetCenterOfMass(out Vector3 pCenter) => pCenter = mesh.centerOfMass();

		void iModel.GetLowestPoint(ref Matrix mRotate, out Vector3 pLowestPoint) => pLowestPoint = mesh.lowest(mRotate);

		void iModel.GetWorldTransform(out Matrix mat) => mat = world;

		void iModel.GetTransform(out Matrix mat) => throw new NotImplementedException();

		int iModel.SetTransform(ref Matrix mat, bool rejectIfOOB)
		{
			world = mat;
			return api.S_OK;
		}

		void iModel.GetRawBounds(out BoundingBox bbox) => bbox = mesh.bounds(Matrix.Identity);

		void iModel.GetTransformedBounds(out BoundingBox bbox) => bbox = mesh.bounds(world);

		void iModel.SetColors(eModelColors colors) { }

		/// <summary>
		/// Moves the model down or up onto the build plate, the bottom of the work area.
		/// </summary>
		void iModel.DropOnBasePlate() => world *= Matrix.CreateTranslation(0, 0, view.plateZ - mesh.bounds(world).Min.Z);

		void iModel.SaveMesh(IStreamForWrite dest, ProgressDelegate progress)
		{
			var b = mesh.toBinary();
			dest.Write(b, (uint)b.Length);
			progress?.Invoke(1);
		}

		byte iModel.GetStencilValue() => stencil;

		void iModel.GetInfo(out sModelInfo info) => throw new NotImplementedException();

		/// <summary>
		/// This model's unsupported points, found with the configured support parameters.
		/// </summary>
		List<SupportPoint> unsupported()
		{
			var task = new LongTask();
			view.findUnsupported(new[] { this }, new sSupportParams(XmlConfig.instance.supports), null, task);
			return ((EngineUnsupported)task.Task.GetAwaiter().GetResult())?.points ?? new List<SupportPoint>();
		}

		void iModel.Preview() => ((iRenderView)view).ShowUnsupported(new EngineUnsupported(unsupported()));

		void iModel.GenerateSupports() => view.setSupports(stencil, unsupported());

		void iModel.RemoveSupports() => view.setSupports(stencil, new SupportPoint[0]);
	}
}

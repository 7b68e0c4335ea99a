/*
 * Lets the user move the nine control points of a projector distortion grid by dragging them or
 * with the keyboard. After each move it rebuilds the distortion parameters from all points and
 * hands them to the base reset, which sends them to the projector and the preview. Node objects
 * mirror the control points as bindable coordinates with a selection colour, and a single index
 * tracks the selected node, with -1 meaning none. While active, the projector shows the red grid,
 * and it shows black on deactivation. OK saves the values, and export and import move a
 * Utils.Distortion to and from XML.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using static DallaNo.ViewControllers.SupportsRestoreController;
using DallaNo.Print;
using DallaNo.Print.Project;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using Caliburn.Micro;
using static DallaNo.MiscUtils;
using Point = System.Windows.Point;
using Logger = DallaNo.Logger;

namespace DallaNo.ViewModels
{
	public class Distort2ViewModel : DistortViewModel
	{
		/// <summary>
		/// Bindable handle for one control point; index is its position both in m_nodes and in the
		/// controlPoints order.
		/// </summary>
		public class Node : PropertyChangedBase
		{
			public readonly int index;
			private bool m_selected;

			public Node(int i, Vector2 v)
			{
				index = i;
				x = v.X;
				y = v.Y;
			}
			public double x { get; set; }
			public double y { get; set; }

			/// <summary>
			/// x and y are plain auto-properties, so change notifications for the view are raised
			/// here explicitly.
			/// </summary>
			public void update(Vector2 v)
			{
				x = v.X;
				y = v.Y;
				NotifyOfPropertyChange(() => x);
				NotifyOfPropertyChange(() => y);
			}

			public Point point => new Point(x, y);
			public Vector2 vector => new Vector2((float)x, (float)y);
			/// <summary>
			/// Returns early when the state is unchanged, so no redundant fill notification is
			/// raised.
			/// </summary>
			public void select(bool nowSelected)
			{
				if (m_selected == nowSelected)
					return;
				m_selected = nowSelected;
				NotifyOfPropertyChange(() => fill);
			}
			public Brush fill => m_selected ? Brushes.Chartreuse : Brushes.Gray;
		}

		private readonly Node[] m_nodes;
		/// <summary>
		/// -1 means no node is selected; every keyboard action returns early in that case.
		/// </summary>
		private int m_selectedNodeIndex = -1;

		protected override async Task OnActivateAsync(CancellationToken ct)
		{
			await base.OnActivateAsync(ct);
			var pr = Projector.instance;
			if (pr == null)
				return;
			MiscUtils.IgnoreExceptions(pr.showRedGrid());
		}

		protected override async Task OnDeactivateAsync(bool close, CancellationToken ct)
		{
			await base.OnDeactivateAsync(close, ct);
			var pr = Projector.instance;
			if (pr == null)
				return;
			MiscUtils.IgnoreExceptions(pr.showBlack());
		}

		public override async Task TryCloseAsync(bool? dialogResult = null)
		{
			// Only a true result persists the values; false or null closes without saving them.
			if (dialogResult == true)
			{
				saveValues(distParams);
				IoC.Get<MainWindowViewModel>().updateWarning();
			}
			await base.TryCloseAsync(dialogResult);
		}

		public void btnOK() => TryCloseAsync(true);

		public void btnCancel() => TryCloseAsync(false);

		/// <summary>
		/// One key press moves 1/64 of the projector height, e.g. 1080 px gives 16.875 px, or
		/// 2.109375 px with Shift held (times 0.125).
		/// </summary>
		private readonly float pxKeyboardStep;
		private const float shiftSpeedMultiplier = 0.125f;
		/// <summary>
		/// Bounds for keyboard moves, extending 1/16 of the resolution beyond each screen edge.
		/// </summary>
		private readonly Vector2 pointMin, pointMax;

		public Distort2ViewModel()
		{
			var sz = ProjectorResolution.size;
			pxKeyboardStep = (float)(sz.Height / 64.0);

			DistortionParams dp;
			if (Execute.InDesignMode)
				dp = DistortionParams.disabledParams;
			else
				dp = Settings.instance.getDistortionParams();

			m_nodes = dp.controlPoints().Select((v, i) => new Node(i, v)).ToArray();

			var pmax = new Vector2((float)sz.Width, (float)sz.Height);
			const float outside = 1.0f / 16;
			// E.g. for 1920×1080 this gives X in -120..2040 and Y in -67.5..1147.5.
			pointMin = pmax * -outside;
			pointMax = pmax * (1.0f + outside);
		}

		public System.Collections.Generic.IEnumerable<Node> getAllNodes() => m_nodes;

		/// <summary>
		/// Rebuilds the parameters from every node's current point, and reset then writes the
		/// resulting control points back into all nodes.
		/// </summary>
		public void nodeDragged(Node n, Vector2 newPos)
		{
			m_nodes[n.index].update(newPos);

			var dp = DistortionParams.fromPoints(m_nodes.Select(nn => nn.point));
			this.reset(dp);
		}

		private void deselectNode()
		{
			if (m_selectedNodeIndex < 0)
				return;
			m_nodes[m_selectedNodeIndex].select(false);
			m_selectedNodeIndex = -1;
		}

		/// <summary>
		/// A null node clears the selection, and selecting the already selected node does nothing.
		/// </summary>
		public void nodeSelected(Node n)
		{
			if (n == null)
			{
				deselectNode();
				return;
			}

			if (n.index == m_selectedNodeIndex)
				return;

			deselectNode();
			n.select(true);
			m_selectedNodeIndex = n.index;
		}

		private static void clamp(ref float f, float min, float max)
		{
			if (f < min)
				f = min;
			else if (f > max)
				f = max;
		}

		private void clamp(ref Vector2 p)
		{
			clamp(ref p.X, pointMin.X, pointMax.X);
			clamp(ref p.Y, pointMin.Y, pointMax.Y);
		}

		/// <summary>
		/// vec gives the direction and is scaled by the step; the new position is clamped to
		/// pointMin..pointMax before the parameters are rebuilt.
		/// </summary>
		public void keyboardMove(Vector2 vec, bool shiftDown)
		{
			if (m_selectedNodeIndex < 0)
				return;

			var node = m_nodes[m_selectedNodeIndex];
			var step = shiftDown ? pxKeyboardStep * shiftSpeedMultiplier : pxKeyboardStep;
			var np = node.vector + vec * step;
			clamp(ref np);
			node.update(np);

			var dp = DistortionParams.fromPoints(m_nodes.Select(n => n.point));
			this.reset(dp);
		}

		/// <summary>
		/// One entry per node index giving the node reached by the next key; prevIndices is its
		/// exact inverse, so Shift walks the same order backwards.
		/// </summary>
		private static readonly byte[] nextIndices = { 5, 0, 1, 8, 3, 4, 2, 6, 7 };
		private static readonly byte[] prevIndices = { 1, 2, 6, 4, 5, 0, 7, 8, 3 };

		public void keyboardNext(bool shiftDown)
		{
			if (m_selectedNodeIndex < 0)
				return;
			// This local shadows the static field, so the class-qualified name is needed to reach
			// the static table.
			var nextIndices = shiftDown ? prevIndices : Distort2ViewModel.nextIndices;
			var nextNode = m_nodes[nextIndices[m_selectedNodeIndex]];
			nodeSelected(nextNode);
		}

		/// <summary>
		/// The base constructor calls this override before m_nodes is assigned, hence the null
		/// check; after that the nodes follow presets and imports too.
		/// </summary>
		protected override void reset(DistortionParams dp)
		{
			base.reset(dp);
			if (m_nodes == null)
				return;

			var points = dp.controlPoints().ToArray();
			// Assumes dp yields at least nine control points, one per node.
			for (var i = 0; i < 9; i++)
				m_nodes[i].update(points[i]);
		}

		public void btnPrintGrid()
		{
			var wm = IoC.Get<IWindowManager>();
			var vm = new PrintCalibrationGridViewModel();
			wm.ShowDialog(vm);
		}

		/// <summary>
		/// Bundles the current parameters with this screen's resolution and projector id, then
		/// writes them as XML to the chosen file.
		/// </summary>
		public void btnExport()
		{
			var d = new Utils.Distortion(distParams, xyRes, idProjector);

			var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
			saveFileDialog.Title = "Export Distortion Values";
			saveFileDialog.Filter = "XML files (*.xml)|*.xml";
			saveFileDialog.FileName = "distortion.xml";
			if (saveFileDialog.ShowDialog() != true)
				return;
			var xs = new XmlSerializerEx(d.GetType());
			using (var s = File.Create(saveFileDialog.FileName))
			{
				xs.Serialize(s, d);
			}
		}

		/// <summary>
		/// A read or parse failure shows an error and leaves the parameters as they were; a
		/// successful import is applied but only saved through OK.
		/// </summary>
		public void btnImport()
		{
			var openFileDialog = new Microsoft.Win32.OpenFileDialog();
			openFileDialog.Title = "Import Distortion Values";
			openFileDialog.Filter = "XML files (*.xml)|*.xml";
			if (openFileDialog.ShowDialog() != true)
				return;
			var xs = new XmlSerializerEx(typeof(Utils.Distortion));
			Utils.Distortion dist;

			try
			{
				using (var s = File.OpenRead(openFileDialog.FileName))
				{
					dist = (Utils.Distortion)xs.Deserialize(s);
				}
			}
			catch (Exception ex)
			{
				{
					showError(this, ex, "operation failed");
					return;
				}
			}
			this.reset(dist.toParams());
		}
	}
}

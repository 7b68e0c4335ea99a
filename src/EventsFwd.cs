/*
 * Message types for Caliburn.Micro's event aggregator, plus ray-picking and undo helpers. Every
 * message class is posted through a static method that fetches the aggregator from IoC. Depending
 * on the method, it posts either on the UI thread or on the calling thread. Picker intersects view
 * rays with a build-area box and with planes that face along the ray. UndoStack queues undo pushes
 * on a dispatcher and attaches any redo actions registered before the queued push runs.
 */
using System;
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo
{
	/// <summary>
	/// publish posts on the UI thread, while clear posts on the calling thread with a null model
	/// meaning no selection.
	/// </summary>
	class ModelSelected
	{
		public readonly Model model;
		private ModelSelected(Model m)
		{
			model = m;
		}

		public static void publish(Model m)
		{
			var msg = new ModelSelected(m);
			IoC.Get<IEventAggregator>()
				.PublishOnUIThreadAsync(msg);
		}
		public static void clear()
		{
			var msg = new ModelSelected(null);
			IoC.Get<IEventAggregator>()
				.PublishOnCurrentThreadAsync(msg);
		}

		/// <summary>
		/// Prints the model's hash code as eight hex digits, so a hash of 255 gives 000000FF; a
		/// null model prints "null".
		/// </summary>
		public override string ToString()
		{
			if( model == null )
				return "null";
			var h = model.GetHashCode();
			return h.ToString("X8");
		}
	}

	static class Picker
	{
		/// <summary>
		/// Build-area box in units where the work area's Z size is 1. A work area of 200 x 100 x 50
		/// gives X from -4 to 4, Y from -2 to 2, and Z always from -1 to 1.
		/// </summary>
		static readonly Microsoft.Xna.Framework.BoundingBox bbBuildArea;
		/// <summary>
		/// Runs on first use of Picker, so iModelConfig must already be registered in IoC by then.
		/// </summary>
		static Picker()
		{
			var sz = IoC.Get<iModelConfig>().workAreaSizeAsFloat;
			var xn = sz.X / sz.Z;
			var yn = sz.Y / sz.Z;
			bbBuildArea = new Microsoft.Xna.Framework.BoundingBox
			(
				new Microsoft.Xna.Framework.Vector3(-xn, -yn, -1),
				new Microsoft.Xna.Framework.Vector3(xn, yn, 1)
			);
		}

		/// <summary>
		/// Point at parameter f along the ray, measured in multiples of Direction's length.
		/// </summary>
		static Microsoft.Xna.Framework.Vector3 isectPoint(this Microsoft.Xna.Framework.Ray ray, float f)
		{
			return ray.Position + ray.Direction * f;
		}

		public static Microsoft.Xna.Framework.Vector3? nearestBuildAreaPoint(this Microsoft.Xna.Framework.Ray ray)
		{
			// Null when the ray misses the box, which makes the result null as well.
			var k = ray.Intersects(bbBuildArea);
			if( k == null )
				return null;
			return ray.isectPoint(k.Value);
		}

		public static Microsoft.Xna.Framework.Vector3 getAnchorPoint(this Microsoft.Xna.Framework.Ray ray)
		{
			return getAnchorPoint(ray, Microsoft.Xna.Framework.Vector3.Zero);
		}
		/// <summary>
		/// Intersects the ray with the plane through rel whose normal is the ray direction. A ray
		/// from (0,0,5) along (0,0,-1) with rel (1,1,2) gives dp = -2, the plane z = 2, a hit at t
		/// = 3 and the point (0,0,2). When the plane lies behind the ray origin there is no hit,
		/// and rel is returned unchanged.
		/// </summary>
		public static Microsoft.Xna.Framework.Vector3 getAnchorPoint(this Microsoft.Xna.Framework.Ray ray, Microsoft.Xna.Framework.Vector3 rel)
		{
			var normal = ray.Direction;
			normal.Normalize();
			var dp = Microsoft.Xna.Framework.Vector3.Dot(normal, rel);
			var plane = new Microsoft.Xna.Framework.Plane(normal, -dp);
			var measure = ray.Intersects(plane);
			if( measure == null )
				return rel;
			return ray.isectPoint(measure.Value);
		}
	}

	/// <summary>
	/// push does not push at once: it queues the real push on the calling thread's dispatcher, so
	/// redo actions set later in the same dispatcher turn still reach that push.
	/// </summary>
	static class UndoStack
	{
		static readonly object syncRoot = new object();
		static Action redoAction = null;
		public static void push()
		{
			var us = IoC.Get<iUndoStack>();
			Action a = ()=>
			{
				Action act = null;
				// The pending redo is taken and cleared under the lock, so each registered action
				// goes to exactly one push. Actions set after this point wait for the next push.
				lock( syncRoot )
				{
					act = redoAction;
					redoAction = null;
				}
				if( act == null )
					us.push();
				else
					us.pushWithRedo(act);
			};
			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(a);
		}

		/// <summary>
		/// Calls made before a queued push runs combine into one multicast delegate, which runs the
		/// actions in the order they were added.
		/// </summary>
		public static void setRedoAction(Action act)
		{
			lock( syncRoot )
			{
				if( redoAction == null )
					redoAction = act;
				else
					redoAction += act;
			}
		}

		/// <summary>
		/// Dispatcher.CurrentDispatcher in push belongs to the thread that calls it, so push needs
		/// a thread with a running dispatcher. This variant moves to the UI thread first.
		/// </summary>
		public static void pushOnUiThread()
		{
			Execute.BeginOnUIThread(()=> {
				push();
			});
		}
	}

	/// <summary>
	/// Carries no data, so one shared instance is posted each time, on the calling thread.
	/// </summary>
	class MainPanelLostFocus
	{
		static readonly MainPanelLostFocus instance = new MainPanelLostFocus();
		public static void publish()
		{
			IoC.Get<IEventAggregator>()
				.PublishOnCurrentThreadAsync(instance);
		}

		public MainPanelLostFocus()
		{}
	}

	class RenderViewCursorKey
	{
		public readonly System.Windows.Input.Key key;
		static readonly System.Collections.Generic.HashSet<System.Windows.Input.Key> s_hsCursorKeys = new System.Collections.Generic.HashSet<System.Windows.Input.Key>
		{
			System.Windows.Input.Key.Left,
			System.Windows.Input.Key.Right,
			System.Windows.Input.Key.Up,
			System.Windows.Input.Key.Down
		};

		private RenderViewCursorKey(System.Windows.Input.KeyEventArgs e)
		{
			this.key = e.Key;
		}

		/// <summary>
		/// Publishes only the four arrow keys and marks them handled, so WPF routes them no
		/// further. Any other key returns false and leaves e untouched.
		/// </summary>
		public static bool post(System.Windows.Input.KeyEventArgs e)
		{
			if( !s_hsCursorKeys.Contains(e.Key) )
				return false;
			var msg = new RenderViewCursorKey(e);
			IoC.Get<IEventAggregator>().PublishOnCurrentThreadAsync(msg);
			e.Handled = true;
			return true;
		}
	}

	/// <summary>
	/// Posted on the UI thread with the profile's path and the profile object.
	/// </summary>
	class ProfileChangedMessage
	{
		public readonly string path;
		public readonly Print.Profile profile;

		private ProfileChangedMessage(string path, Print.Profile profile)
		{
			this.path = path;
			this.profile = profile;
		}

		public static void publish(string path, Print.Profile profile)
		{
			var msg = new ProfileChangedMessage(path, profile);
			IoC.Get<IEventAggregator>()
				.PublishOnUIThreadAsync(msg);
		}
	}

	/// <summary>
	/// The supports changed: the slice preview recomputes its range.
	/// </summary>
	class RefreshSlicePreview
	{
		/// <summary>
		/// One shared, data-free instance. publish posts it on the calling thread, and
		/// publishOnUIThread posts it on the UI thread.
		/// </summary>
		static readonly RefreshSlicePreview instance = new RefreshSlicePreview();
		public static void publish()
		{
			IoC.Get<IEventAggregator>().PublishOnCurrentThreadAsync(instance);
		}
		public static void publishOnUIThread()
		{
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(instance);
		}
	}

	/// <summary>
	/// A model was moved, rotated or scaled, and by what.
	/// </summary>
	class ModelManipulated
	{
		/// <summary>
		/// Together with kind and mode, fixed at construction so one prepared message can be
		/// published repeatedly.
		/// </summary>
		public readonly Model model;
		public readonly eManipulationKind kind;
		public readonly eManipulationMode mode;

		private ModelManipulated(Model model, eManipulationKind kind, eManipulationMode mode)
		{
			this.model = model;
			this.kind = kind;
			this.mode = mode;
		}

		/// <summary>
		/// A message to publish more than once, as on every move of a drag.
		/// </summary>
		public static ModelManipulated prepare(Model model, eManipulationKind kind, eManipulationMode mode)
		{
			return new ModelManipulated(model, kind, mode);
		}

		public static void publishOnGuiThread(Model model, eManipulationKind kind, eManipulationMode mode)
		{
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(prepare(model, kind, mode));
		}
	}

	/// <summary>
	/// The supports tool was entered (true) or left.
	/// </summary>
	class SupportModeChanged
	{
		/// <summary>
		/// Posted on the UI thread.
		/// </summary>
		public readonly bool supportMode;

		private SupportModeChanged(bool supportMode)
		{
			this.supportMode = supportMode;
		}

		public static void publish(bool supportMode)
		{
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(new SupportModeChanged(supportMode));
		}
	}
}

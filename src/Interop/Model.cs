using Caliburn.Micro;
using Microsoft.Xna.Framework;
using DallaNo.ViewControllers;
using System;
using static DallaNo.Interop.Utils;

namespace DallaNo.Interop
{
	/// <summary>
	/// Wraps iModel
	/// </summary>
	class Model
	{
		/// <summary>
		/// During auto- / manual-positioning, don't transform a model  
		/// back to screen if some of its points go above build volume;  
		/// this should greatly speed up finding "best" rotation,  
		/// because usually the best rotation puts a model upside-down.
		///   
		/// ...enabling this requires extra code to render out-of-bounds  
		/// models in red, the same way as models colliding on the build plate.
		/// </summary>
		private const bool rejectOutOfBoundsTransforms = false;

		/// <summary>
		/// Native object wrapped by this instance. Its IUnknown pointer serves as the model ID (see
		/// id).
		/// </summary>
		private readonly iModel i;
		internal iModel nativeObject { get { return this.i; } }

		public readonly string fullPath;

		/// <summary>
		/// fullPath is read once here and never refreshed. The state setter and restorePartialState
		/// compare against this cached value.
		/// </summary>
		public Model(iModel impl)
		{
			this.i = impl;
			impl.GetFullPath(out fullPath);
			this.controller = new ModelController(impl);
		}

		public Matrix WorldTransform
		{
			get
			{
				Matrix ret;
				this.i.GetWorldTransform(out ret);
				return ret;
			}
		}

		public bool generateSupports { get; set; } = true;

		public readonly ModelController controller;

		public Matrix DefaultTransform
		{
			get { return this.controller.DefaultTransform; }
		}

		public void SetDefaultTransform(Matrix mat)
		{
			this.controller.SetDefaultTransform(mat);
		}

		public BoundingBox RawBounds
		{
			get
			{
				BoundingBox ret;
				this.i.GetRawBounds(out ret);
				return ret;
			}
		}

		public BoundingBox GetTransformedBounds()
		{
			BoundingBox bbox;
			this.i.GetTransformedBounds(out bbox);
			return bbox;
		}

		#region Model colors
		private bool m_mouseHover;
		public bool mouseHover
		{
			get { return this.m_mouseHover; }
			set
			{
				// Returning early on no change means SetColors reaches the native side only when
				// the flag actually flips.
				if (this.m_mouseHover == value)
					return;

				this.m_mouseHover = value;
				this.updateColor();
			}
		}

		private bool m_selected;
		public bool selected
		{
			get { return this.m_selected; }
			set
			{
				if (this.m_selected == value)
					return;

				this.m_selected = value;
				this.updateColor();
			}
		}

		public void updateColor()
		{
			// Selected wins over hover, so hovering over a selected model keeps the selected
			// color.
			eModelColors color = eModelColors.Normal;
			if (this.selected)
				color = eModelColors.Selected;
			else if (this.mouseHover)
				color = eModelColors.MouseHover;
			this.i.SetColors(color);
		}
		#endregion // Model colors

		/// <param name="mat"><b>NOTE:</b> Does not undergo coordinate conversion.</param>
		/// <param name="defaultIncluded">False to prepend default transform (a.k.a. center and flip onto base plate) to the <paramref name="mat"/></param>
		public bool trySetTransform(Matrix mat, bool defaultIncluded = false)
		{
			// XNA matrices apply left to right, so the default transform (center and flip) runs
			// before mat.
			if (defaultIncluded == false)
				mat = this.DefaultTransform * mat;

			// Result goes to api.throwHr. The flushSupports and requestRender calls below run only
			// if that returns.
			api.throwHr(this.i.SetTransform(ref mat, rejectOutOfBoundsTransforms));

			IoC.Get<RenderView>(null).flushSupports();
			IoC.Get<iRenderThread>(null).requestRender();
			// Every path that does not throw returns true.
			return true;
		}

		/// <summary>
		/// Unlike trySetTransform, this always prepends the default transform and requests no
		/// render.
		/// </summary>
		public void SetTransform(Matrix mat)
		{
			mat = this.DefaultTransform * mat;
			api.throwHr(this.i.SetTransform(ref mat, rejectOutOfBoundsTransforms));
			IoC.Get<RenderView>(null).flushSupports();
		}

		public void DropOnBasePlate()
		{
			this.i.DropOnBasePlate();
			IoC.Get<RenderView>(null).flushSupports();
		}

		#region Model.state
		public class State
		{
			public readonly IntPtr unknown;
			public readonly string fullPath;
			public readonly ModelController.State controller;

			public State(IntPtr unknown, string fullPath, ModelController.State controller)
			{
				this.unknown = unknown;
				this.fullPath = fullPath;
				this.controller = controller;
			}
		}

		public Model.State state
		{
			get
			{
				// The pointer is captured for identification only. The state setter ignores it and
				// restores just the controller state.
				return new Model.State(
					MiscUtils.getUnknownPointer(this.nativeObject),
					this.fullPath,
					this.controller.state);
			}
			set
			{
				// Paths are compared case-insensitively, so "A.STL" and "a.stl" count as the same
				// model.
				if (value.fullPath.Equals(this.fullPath, StringComparison.InvariantCultureIgnoreCase) == false)
					throw new ArgumentException("set state failed: the models are different");

				this.controller.state = value.controller;
			}
		}

		/// <summary>
		/// COM object pointer, serves as a model ID.  
		/// Use the ID to identify models in different snapshots of ModelsCollection.
		/// </summary>
		public IntPtr id
		{
			get { return MiscUtils.getUnknownPointer(this.i); }
		}

		/// <summary>
		/// Restores rotation, scale and default transform from <paramref name="partial"/>,
		/// keeping the current translation.
		/// </summary>
		public void restorePartialState(Model.State partial)
		{
			if (partial.fullPath.Equals(this.fullPath, StringComparison.InvariantCultureIgnoreCase) == false)
				throw new ArgumentException("restorePartialState failed: the models are different");

			// Translation comes from this model; rotation, scale and default transform come from
			// partial.
			var my = new ModelController.State(this.controller.translate, partial.controller.rotate, partial.controller.scale, partial.controller.defaultTransform);

			this.controller.state = my;
			IoC.Get<RenderView>(null).flushSupports();
		}
		#endregion // Model.state

		public byte stencilValue { get { return this.nativeObject.GetStencilValue(); } }

		public Unit units
		{
			get
			{
				double scale; eMeshUnits units;
				this.i.GetStlProperties(out scale, out units);
				return units.unit();
			}
		}
	}
}

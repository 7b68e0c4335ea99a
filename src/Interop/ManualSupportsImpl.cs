using System.Windows;
using System.Windows.Input;

namespace DallaNo.Interop
{
	/// <summary>
	/// Queues manual supports interaction requests for the viewport
	/// </summary>
	internal class ManualSupportsImpl
	{
		private readonly object syncRoot = new object();

		private eManualSupportAction? manualSupportAction;
		private CPoint manualSupportPoint;
		// Set while the render thread shows a preview that no cancel or confirm has taken back.
		private bool previewShown;

		/// <summary>
		/// Checks for pressed added ctrl key
		/// </summary>
		/// <returns>True if pressed</returns>
		private static bool isControlDown()
		{
			return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
		}

		/// <summary>
		/// Makes a preview for supports interaction
		/// </summary>
		/// <param name="pt">Position where there is a request to make a preview for supports interaction</param>
		/// <returns>Returns whether the request was started</returns>
		public bool preview(System.Windows.Point pt)
		{
			lock (syncRoot)
			{
				// A queued confirm must not be overwritten by a later preview or cancel, so it
				// always reaches the render thread.
				if (manualSupportAction.HasValue && manualSupportAction.Value.HasFlag(eManualSupportAction.Confirm))
				{
					return false;
				}

				// Only one request is kept; a newer preview replaces any pending preview or cancel
				// and its point.
				manualSupportAction = eManualSupportAction.Preview;
				if (isControlDown())
				{
					// Holding Ctrl while the request is made turns off merging for this one
					// action.
					manualSupportAction |= eManualSupportAction.DisableMerging;
				}
				manualSupportPoint = new CPoint(pt);

				return true;
			}
		}

		/// <summary>
		/// Makes a confirm for supports interaction
		/// </summary>
		/// <param name="pt">Position where there is a request to make a confirm for supports interaction</param>
		public void confirm(System.Windows.Point pt)
		{
			lock (syncRoot)
			{
				// Confirm always wins and replaces whatever was pending, including another
				// confirm.
				manualSupportAction = eManualSupportAction.Confirm;
				if (isControlDown())
				{
					manualSupportAction |= eManualSupportAction.DisableMerging;
				}
				manualSupportPoint = new CPoint(pt);
			}
		}

		/// <summary>
		/// Makes a cancel for supports interaction
		/// </summary>
		/// <returns>Returns whether the request was started</returns>
		public bool cancel()
		{
			lock (syncRoot)
			{
				if (manualSupportAction.HasValue && manualSupportAction.Value.HasFlag(eManualSupportAction.Confirm))
				{
					return false;
				}

				// With nothing pending and no preview shown there is nothing to cancel, so no cancel
				// request is queued.
				if (!manualSupportAction.HasValue && !previewShown)
				{
					return false;
				}

				// The stored point is kept but not used by a cancel.
				manualSupportAction = eManualSupportAction.Cancel;
				return true;
			}
		}

		/// <summary>
		/// Returns whether any action was queued
		/// </summary>
		/// <returns>Returns whether any action was queued</returns>
		public bool hasAction()
		{
			lock (syncRoot)
			{
				return manualSupportAction.HasValue;
			}
		}

		/// <summary>
		/// Launches supports interaction for viewport
		/// </summary>
		/// <param name="view">Viewport IRenderView interface</param>
		/// <returns>Returns whether the request was performed</returns>
		public bool impl(iRenderViewThread view)
		{
			eManualSupportAction action;
			CPoint pt;

			// Take and clear the request under the lock, then call the view outside it so the UI
			// thread is not blocked while the render thread works.
			lock (syncRoot)
			{
				if (!manualSupportAction.HasValue)
				{
					return false;
				}

				action = manualSupportAction.Value;
				pt = manualSupportPoint;

				manualSupportAction = null;
				previewShown = action.HasFlag(eManualSupportAction.Preview);
			}

			var ret = view.manualSupport(pt, action);

			// Only a confirm changes the model, so only it refreshes the slice preview and pushes
			// an undo step.
			if (action.HasFlag(eManualSupportAction.Confirm))
			{
				RefreshSlicePreview.publishOnUIThread();
				UndoStack.pushOnUiThread();
			}

			return ret;
		}
	}
}

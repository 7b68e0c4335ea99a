/*
 * Runs rendering on a dedicated background thread that sleeps on a monitor and wakes when calls
 * from the UI change shared state under syncRoot. Each wake-up applies any pending size,
 * front-buffer, slice-preview and posted work, then decides whether to render, pick or run a
 * manual-support action. A render request buys a burst of eight frames, and after each render the
 * next pass waits for that frame and presents it to the D3DImage on the UI thread. Outstanding
 * freeze tokens hold all of this off until the last is disposed, and Dispose stops the thread and
 * joins it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using Caliburn.Micro;
using static DallaNo.Interop.Utils;
using DallaNo.ViewModels;

namespace DallaNo.Interop
{
	class RenderThread : IDisposable, iRenderThread
	{
		private Thread thread;
		private readonly D3DImage image;
		private readonly iRenderViewThread view;

		/// <summary>
		/// The 8 ms timeout paces frames during a burst; the 60 s timeout applies while idle or
		/// frozen. A Pulse ends either wait early.
		/// </summary>
		private static readonly TimeSpan tsWaitBetweenFrames = TimeSpan.FromMilliseconds(8);
		private static readonly TimeSpan tsWaitWhenIdle = TimeSpan.FromSeconds(60);
		private readonly RenderStats renderStats = new RenderStats();

		public RenderThread(D3DImage image, RenderView view)
		{
			this.image = image;
			this.view = view;

			this.thread = new Thread(this.threadProc);
			this.thread.Name = "Render Thread";
			this.thread.IsBackground = true;
			this.thread.Start();

			AppBootstrapper.current.registerInstance<iRenderThread>(this);
		}

		/// <summary>
		/// Guards every field below. Requests are stored in fields as well as signalled, so a Pulse
		/// sent while the thread is not waiting is still picked up after the next wait times out.
		/// </summary>
		private readonly object syncRoot = new object();
		private bool shouldQuit;
		/// <summary>
		/// Frames left in the current burst; requestRender resets it to eight rather than adding to
		/// it.
		/// </summary>
		private int shouldRenderFrames;
		/// <summary>
		/// Holds only the latest pick point: newer updates overwrite older ones, and the thread
		/// consumes each one once.
		/// </summary>
		CPoint? pickPoint;
		CPoint? newSize;
		private Tuple<float, bool, IStreamForWrite> m_slicePreview;
		private const int framesToRenderWhenRequested = 8;
		private readonly Queue<Func<bool>> m_pending = new Queue<Func<bool>>(framesToRenderWhenRequested);
		private ManualSupportsImpl manualSupports = new ManualSupportsImpl();
		/// <summary>
		/// Null means no change is pending; a value is applied once by the thread and then cleared.
		/// </summary>
		bool? frontBufferAvailable = null;

		public void Dispose()
		{
			lock (this.syncRoot)
			{
				this.shouldQuit = true;
				Monitor.PulseAll(this.syncRoot);
			}
			this.thread.Join();
		}
		public void requestRender()
		{
			lock (this.syncRoot)
			{
				this.shouldRenderFrames = framesToRenderWhenRequested;
				Monitor.Pulse(this.syncRoot);
			}
		}
		public void mousePickUpdate(Point pt)
		{
			// Picking is ignored while SupportPanelVM reports manual support placement.
			if (SupportPanelVM.doingManualSupports == true)
				return;

			lock (this.syncRoot)
			{
				this.pickPoint = new CPoint(pt);
				Monitor.Pulse(this.syncRoot);
			}
		}
		public void mousePickStop()
		{
			// Clears without pulsing, which only cancels a point the thread has not consumed yet.
			lock (this.syncRoot)
			{
				this.pickPoint = null;
			}
		}
		public void flush()
		{
			// Ends the current frame burst without waking the thread.
			lock (this.syncRoot)
			{
				this.shouldRenderFrames = 0;
			}
		}

		public void setPixelSize(int x, int y)
		{
			lock (this.syncRoot)
			{
				this.newSize = new CPoint(x, y);
				Monitor.Pulse(this.syncRoot);
			}
		}

		public void setFrontBufferAvailable(bool available)
		{
			lock (this.syncRoot)
			{
				this.frontBufferAvailable = available;
				Monitor.Pulse(this.syncRoot);
			}
		}

		private void threadProc(object unused)
		{
			try
			{
				this.threadProcImpl();
			}
			catch (Exception ex)
			{
				Logger.logError(ex, "Render thread crashed");
				// Rethrows after logging, so the exception stays unhandled on this thread and ends
				// the process.
				throw;
			}
		}

		private void threadProcImpl()
		{
			// Wrapped in Func<Task> so Execute.OnUIThreadAsync can run present on the UI thread,
			// which owns the D3DImage.
			Func<Task> presentExistingBuffer = () => { this.present(false); return Task.CompletedTask; };
			Func<Task> presentNewBuffer = () => { this.present(true); return Task.CompletedTask; };
			Task presentTask = null;
			bool doRender = false;

			for (;;)
			{
				bool wait = false;
				CPoint? pt = null;
				lock (this.syncRoot)
				{
					// A render was started on the last pass, so this pass must collect its frame
					// after the wait.
					if (doRender)
						wait = true;

					TimeSpan waitTimeout = tsWaitBetweenFrames;
					for (;;)
					{
						// Waits even on the first pass; either a Pulse or the timeout ends the
						// wait.
						Monitor.Wait(this.syncRoot, waitTimeout);
						if (this.shouldQuit)
							return;

						// While frozen, requests stay in their fields and are applied after the
						// last token is disposed.
						if (this.m_freezeCount > 0)
						{
							waitTimeout = tsWaitWhenIdle;
							continue; // app is either hidden or updating target size: wait until it's over
						}

						if (this.frontBufferAvailable != null)
						{
							var value = this.frontBufferAvailable.Value;
							this.frontBufferAvailable = null;
							// These Impl calls run on the render thread itself, so they never
							// overlap BeginRender or GetFrame.
							this.view.setFrontBufferAvailableImpl(value);
						}

						if (this.newSize != null)
						{
							this.view.setPixelSizeImpl(this.newSize.Value.x, this.newSize.Value.y);
							this.newSize = null;
						}

						if (this.m_slicePreview != null)
						{
							this.view.slicePreview(this.m_slicePreview.Item1, this.m_slicePreview.Item2, this.m_slicePreview.Item3);
							this.m_slicePreview = null;
							this.shouldRenderFrames = framesToRenderWhenRequested;
						}

						// Posted functions run in FIFO order on this thread while syncRoot is
						// held, so UI calls that lock syncRoot wait until they finish; a true
						// result restarts the eight-frame burst.
						while (this.m_pending.Count > 0)
						{
							var fn = this.m_pending.Dequeue();
							if (fn())
								this.shouldRenderFrames = framesToRenderWhenRequested;
						}

						// Example: after requestRender the counter is 8, this pass renders and
						// leaves 7, so eight passes render unless another request resets it.
						doRender = this.shouldRenderFrames > 0;
						pt = this.pickPoint;
						this.pickPoint = null;
						if (doRender)
							this.shouldRenderFrames--;

						// Non-short-circuit OR: the loop exits if there is a frame to render, a
						// frame to collect or a pick point.
						if (doRender|wait|pt!=null)
							break;

						if (this.manualSupports.hasAction())
							break;

						// Nothing to do, so the next wait lasts up to 60 s unless pulsed.
						waitTimeout = tsWaitWhenIdle;
					}
				}

				if (wait)
				{
					// wait for D3DImage.AddDirtyRect to finish
					if (presentTask != null)
					{
						// Keeps at most one present in flight before asking native code for
						// another frame.
						presentTask.Wait();
						presentTask = null;
					}

					// HaveFrameInNewBuffer makes the UI-thread present bind the new back buffer
					// first; NoFrameReady presents nothing.
					var frame = this.view.GetFrame();
					switch (frame)
					{
						case eFrameResult.HaveFrame:
							this.renderStats.finish();
							presentTask = Execute.OnUIThreadAsync(presentExistingBuffer);
							break;
						case eFrameResult.HaveFrameInNewBuffer:
							this.renderStats.finish();
							presentTask = Execute.OnUIThreadAsync(presentNewBuffer);
							break;
						default:
							break;
					}
				}

				// Picking and manual-support work run outside the lock, so UI callers are not
				// blocked during these native calls.
				if (pt!=null)
					this.view.PickSetPoint(pt.Value);

				// A true result forces a render on this pass even when the burst is empty.
				if (this.manualSupports.impl(this.view))
					doRender = true;

				if (doRender)
				{
					// BeginRender starts the frame, and the next pass collects it with GetFrame.
					this.renderStats.start();
					this.view.BeginRender();
				}
			}
		}

		private void present(bool newBuffer)
		{
			// Lock and Unlock bracket the D3DImage update; the finally block unlocks even when
			// GetBackBuffer fails and returns early.
			this.image.Lock();
			try
			{
				if (newBuffer)
				{
					Logger.Developer("Present called with a new buffer");
					var hr = view.GetBackBuffer(out var newBackBuffer);
					if (hr < 0)
					{
						Logger.logWarning(api.exceptionFromHr(hr), "view.GetBackBuffer failed");
						return;
					}

					this.image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, newBackBuffer);
				}

				// Marks the whole image dirty so WPF recomposes all of it.
				this.image.AddDirtyRect(new Int32Rect(0, 0, this.image.PixelWidth, this.image.PixelHeight));
			}
			finally
			{
				this.image.Unlock();
			}
		}

		void iRenderThread.manualSupportPreview(Point pt)
		{
			lock (this.syncRoot)
			{
				// Wakes the thread only when the preview call reports a change; cancel below works
				// the same way, while confirm always wakes it.
				if (this.manualSupports.preview(pt))
					Monitor.Pulse(this.syncRoot);
			}
		}

		void iRenderThread.manualSupportConfirm(Point pt)
		{
			lock (this.syncRoot)
			{
				this.manualSupports.confirm(pt);
				Monitor.Pulse(this.syncRoot);
			}
		}

		void iRenderThread.manualSupportCancel()
		{
			lock (this.syncRoot)
			{
				if (this.manualSupports.cancel())
					Monitor.Pulse(this.syncRoot);
			}
		}

		void iRenderThread.slicePreview(float height, bool cutBottomHalf, IStreamForWrite debugDump)
		{
			lock (this.syncRoot)
			{
				// Only the latest request survives; an earlier one not yet processed is
				// overwritten.
				this.m_slicePreview = Tuple.Create(height, cutBottomHalf, debugDump);
				Monitor.Pulse(this.syncRoot);
			}
		}

		public void post(Func<bool> fn)
		{
			lock (this.syncRoot)
			{
				this.m_pending.Enqueue(fn);
				Monitor.Pulse(this.syncRoot);
			}
		}

		private void unfreezeImpl()
		{
			lock (this.syncRoot)
			{
				// Only the change to zero pulses, so nested freezes keep the thread waiting until
				// the outermost one ends.
				this.m_freezeCount--;
				if (0 == this.m_freezeCount)
					Monitor.Pulse(this.syncRoot);
			}
		}

		int m_freezeCount = 0;

		public IDisposable freeze()
		{
			lock (this.syncRoot)
			{
				// Each call adds one to the count, and disposing its token runs unfreezeImpl to
				// take it away again.
				this.m_freezeCount++;
				return new ActionOnDispose(this.unfreezeImpl);
			}
		}
	}
}

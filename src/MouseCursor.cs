/*
 * Temporarily overrides the WPF mouse cursor and returns a handle whose Dispose restores the
 * override that was in effect before. On threads other than the main one, both the change and the
 * restore are marshalled to the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Caliburn.Micro;

namespace DallaNo
{
	static class MouseCursor
	{
		/// <summary>
		/// Runs p on the UI thread and hands its result or exception to the caller through the
		/// returned task.
		/// </summary>
		static Task<R> uiAsync<R>(Func<R> p)
		{
			var src = new TaskCompletionSource<R>();
			Action a = ()=> {
				try
				{
					src.SetResult(p());
				}
				catch ( Exception ex )
				{
					src.SetException(ex);
				}
			};
			Execute.OnUIThreadAsync(() => { a(); return Task.CompletedTask; });
			return src.Task;
		}

		public static IDisposable change(Cursor cursor)
		{
			if( MiscUtils.isMainThread )
			{
				var prevCursor = Mouse.OverrideCursor;
				Mouse.OverrideCursor = cursor;
				return new ActionOnDispose(()=> {
					Mouse.OverrideCursor = prevCursor;
				});
			}
			var taskChange = uiAsync(()=> {
				var prev = Mouse.OverrideCursor;
				Mouse.OverrideCursor = cursor;
				return prev;
			});
			return new ActionOnDispose(async ()=> {
				// Waits for the change to finish first, so the restored cursor is the one saved by
				// that change.
				var prevCursor = await taskChange;
				Execute.BeginOnUIThread(()=> {
					Mouse.OverrideCursor = prevCursor;
				});
			});
		}

		public static IDisposable wait()
		{
			return change(Cursors.Wait);
		}
	}
}

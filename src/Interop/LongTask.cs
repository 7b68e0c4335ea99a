using System;
using System.Threading.Tasks;

namespace DallaNo.Interop
{
	/// <summary>
	/// Turns an asynchronous engine call into a Task: the engine reports progress through
	/// <see cref="progress"/>, and calls Completed once, from any thread, with the result object.
	/// </summary>
	class LongTask : IAwaiter
	{
		readonly TaskCompletionSource<object> m_tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
		ITask m_task;

		/// <summary>
		/// Kept in a field so the delegate lives as long as the engine may call it.
		/// </summary>
		public readonly ProgressDelegate progress;

		public event Action<double> evtProgress;

		public LongTask()
		{
			progress = val => evtProgress?.Invoke(val);
		}

		public void setStarted(ITask task)
		{
			m_task = task;
		}

		/// <summary>
		/// The engine's result: iUnsupportedSet, iSupportsSet or iLayers.
		/// </summary>
		public Task<object> Task => m_tcs.Task;

		/// <summary>
		/// False when the task has not started or has already finished.
		/// </summary>
		public bool cancel()
		{
			if(m_task == null || m_tcs.Task.IsCompleted)
				return false;
			m_task.Cancel();
			return true;
		}

		void IAwaiter.Completed(int hr, object result)
		{
			if(hr < 0)
				m_tcs.TrySetException(api.exceptionFromHr(hr));
			else
				m_tcs.TrySetResult(result);
		}
	}
}

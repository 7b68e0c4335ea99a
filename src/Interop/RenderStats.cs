using System;
using System.Diagnostics;
using Caliburn.Micro;

namespace DallaNo.Interop
{
	/// <summary>
	/// The main viewport render statistics
	/// </summary>
	internal struct RenderStatValue
	{
		/// <summary>
		/// Gets the render milliseconds takes average
		/// </summary>
		public readonly float msAverage;

		/// <summary>
		/// Gets the render milliseconds takes worst
		/// </summary>
		public readonly float msWorst;

		/// <summary>
		/// Initializes a new instance of the <see cref="RenderStatValue"/> struct.
		/// </summary>
		/// <param name="vals">Measure values</param>
		/// <param name="n">Count of measures</param>
		public RenderStatValue(float[] vals, int n)
		{
			float worst = 0;
			float summ = 0;
			for (int i = 0; i < n; i++)
			{
				var val = vals[i];
				worst = Math.Max(worst, val);
				summ += val;
			}

			// n must be at least 1, or the average becomes NaN; finish always passes at least 1.
			msAverage = summ / n;
			msWorst = worst;
		}
	}

	/// <summary>
	/// The main viewport render statistics
	/// </summary>
	internal class RenderStats
	{
		private const int size = 8;
		/// <summary>
		/// Read once at construction; changing the config later has no effect on this instance.
		/// </summary>
		private readonly bool enabled = XmlConfig.instance.debugOverlays.fps;
		private readonly Stopwatch sw = new Stopwatch();
		private readonly float[] buff = new float[size];
		private int nUsed;
		private int nNextIndex;

		/// <summary>
		/// start the measure
		/// </summary>
		public void start()
		{
			if (!enabled)
			{
				return;
			}

			sw.Restart();
		}

		/// <summary>
		/// finish the measure
		/// </summary>
		public void finish()
		{
			if (!enabled)
			{
				return;
			}

			var ms = (float)sw.Elapsed.TotalMilliseconds;

			// Once full, the buffer becomes a ring: the oldest of the last 8 samples is
			// overwritten, e.g. the 9th lands at 0 and the 10th at 1.
			if (nUsed >= size)
			{
				buff[nNextIndex] = ms;
				nNextIndex = (nNextIndex + 1) % size;
			}
			else
			{
				buff[nUsed] = ms;
				++nUsed;
			}

			// publish measure
			var stats = new RenderStatValue(buff, nUsed);
			IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(stats);
		}
	}
}

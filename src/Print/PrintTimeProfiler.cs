/*
 * Collects timing statistics for each eTimeMeasure value and logs the count, the mean and the
 * sample standard deviation in seconds. start resets all counters. add records a stopwatch's
 * elapsed time and restarts it, so consecutive adds on one stopwatch measure back-to-back
 * intervals. finish writes a tab-separated table through Logger.Info. All state is static and
 * shared by every caller.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Text;

namespace DallaNo.Print
{
    class PrintTimeProfiler
    {
        static TimeStat[] stats = newStat();

        class TimeStat
        {
            static readonly double secsInTick = 1e-7;
            int count = 0;
            long ticksSum = 0;
            /// <summary>
            /// The sum of squares is kept in double because squared tick counts can overflow a
            /// long.
            /// </summary>
            double ticksSumSquare = 0;

            public void add(TimeSpan val)
            {
                count++;
                var ticks = val.Ticks;
                ticksSum += ticks;
                double cur = ticks;
                ticksSumSquare += cur * cur;
            }

            public override string ToString()
            {
                if (count <= 0)
                    return "0\t0\t0";
                double sum = secsInTick * ticksSum;
                // A single sample has no spread, so its average is the sum itself and its
                // deviation is 0.
                if (1 == count)
                    return String.Format("1\t{0:F3}\t0", sum);
                double variance = ticksSumSquare * (secsInTick * secsInTick);
                double n = count;
                double avg = sum / n;
                // This is the sample deviation sqrt((Σx² − (Σx)²/n)/(n−1)). For samples of 1 s and
                // 3 s: 10/1 − 16/2 = 2, and sqrt 2 ≈ 1.414.
                double stDev = Math.Sqrt(variance / (n - 1) - sum * sum / (n * (n - 1)));
                return String.Format("{0}\t{1:F3}\t{2:F3}", count, avg, stDev);
            }
        }

        static TimeStat[] newStat()
        {
            var len = Enum.GetValues(typeof(eTimeMeasure)).Cast<eTimeMeasure>().Count();
            return Enumerable.Range(0, len).Select(i => new TimeStat()).ToArray();
        }

        public static void add(Stopwatch sw, eTimeMeasure key)
        {
            // The byte value is used as the array index, so the enum values must run from 0 to
            // count−1 to match newStat's array length.
            int ikey = (byte)key;
            stats[ikey].add(sw.Elapsed);
            sw.Restart();
        }

        public static void start()
        {
            stats = newStat();
        }

        public static void finish()
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("Print Time Profiler\r\nKey\tCount\tAvg\tStDev\r\n");
            foreach (var key in Enum.GetValues(typeof(eTimeMeasure)).Cast<eTimeMeasure>())
            {
                int nkey = (byte)key;
                sb.AppendFormat("{0}\t{1}\r\n", key.ToString(), stats[nkey].ToString());
            }
            Logger.Info(sb.ToString());
        }

    }
}

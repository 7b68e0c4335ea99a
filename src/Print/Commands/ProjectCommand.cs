/*
 * Exposes one layer in order: a wait before exposure, the slice, an optional support-tips image,
 * then black and a wait afterwards. Each phase is timed into PrintTimeProfiler from one stopwatch,
 * and the delay after exposure is shared by all instances.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using DallaNo.Interop;
using static DallaNo.Print.PrintClientExt;

namespace DallaNo.Print.Commands
{
    class ProjectCommand : iPrintCommand
    {
        /// <summary>
        /// 70 ms unless setPostExposureDelay changes it, and a change affects every later layer.
        /// </summary>
        public static TimeSpan postExposureDelay { get; private set; } = TimeSpan.FromMilliseconds(70);

        private readonly int layer;
        private readonly TimeSpan preExposureDelay;
        private readonly TimeSpan exposure;
        private readonly TimeSpan exposureSupportTips;
        /// <summary>
        /// Read once when the type initialises, so later filter changes do not switch debug output
        /// on or off.
        /// </summary>
        private static readonly bool logsExecution = Logger.instance.hasFilter(eSourceFilter.Printing);

        internal static void setPostExposureDelay(int ms)
        {
            postExposureDelay = TimeSpan.FromMilliseconds(ms);
        }

        public ProjectCommand(int layer, TimeSpan preExposureDelay, TimeSpan exposure, TimeSpan exposureSupportTips)
        {
            this.layer = layer;
            this.preExposureDelay = preExposureDelay;
            this.exposure = exposure;
            this.exposureSupportTips = exposureSupportTips;
        }

        public async Task<bool> exec(iPrintContext context)
        {
            var sw = Stopwatch.StartNew();

            if(logsExecution)
                context.client.Debug("Projecting layer #{0}, {1} seconds", layer, exposure.TotalSeconds);

            await Task.Delay(preExposureDelay);
            PrintTimeProfiler.add(sw, eTimeMeasure.PreExposure);

            context.projector.showSlice(layer, false);
            await Task.Delay(exposure);
            PrintTimeProfiler.add(sw, eTimeMeasure.Project);

            // Skipped, with no profiler entry, when the duration is zero or less or when showing
            // the tips image returns false.
            if(exposureSupportTips.Ticks > 0 && context.projector.showSlice(layer, true))
            {
                await Task.Delay(exposureSupportTips);
                PrintTimeProfiler.add(sw, eTimeMeasure.ProjectSupports);
            }

            context.projector.showBlack();
            // Yields to the dispatcher at Background priority after blanking, before the wait
            // after exposure starts.
            await MiscUtils.YieldEx(DispatcherPriority.Background);

            await Task.Delay(postExposureDelay);
            PrintTimeProfiler.add(sw, eTimeMeasure.PostExposure);
            return true;
        }

    }
}

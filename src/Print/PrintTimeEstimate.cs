/*
 * Estimates the remaining print time from per-layer times held as a step function over the layer
 * index, and shows it as the remainingTime string. The constructor with a layer count builds that
 * function from exposures, lift moves, fixed delays and extra support-tip exposure, then starts
 * mainLoop. progress() turns a fraction of layers into remaining seconds through the integral and
 * stores elapsed time plus that as the completion time. mainLoop shows that time once a second;
 * pause() clears it and Dispose stops the loop. estimate() sums the same function to give a
 * whole-print duration before printing starts.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Caliburn.Micro;


using DallaNo.Interop;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;

namespace DallaNo.Print
{
    class PrintTimeEstimate : PropertyChangedBase, IDisposable
    {
        private readonly double totalLayers;
        private readonly StepFunctionIntegral stepFunction;

        private readonly Stopwatch m_stopwatch;

        private readonly object syncRoot = new object();
        private bool shouldQuit = false;
        private TimeSpan? estimatedCompletion;
        private static readonly TimeSpan updateFrequency = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Builds an estimate for 3 layers over an empty step function and does not start mainLoop.
        /// </summary>
        public PrintTimeEstimate()
        {
            totalLayers = 3;

            StepFunction sf = new StepFunction();

            stepFunction = new StepFunctionIntegral(sf.ranges(100));

            m_stopwatch = Stopwatch.StartNew();

            progress(1.0 / totalLayers);
        }

        private static TimeSpan frameConstantTime(iProfile profile, bool bottom)
        {
            // Every command of the lift sequence must be a MoveRelCommand, since Cast throws
            // otherwise.
            return TimeSpan.FromTicks(
                    Controller.liftSequence(profile, profile.layerMicrons, bottom)
                    .Cast<MoveRelCommand>()
                    .Sum(mrc => mrc.getMoveDuration(profile).Ticks))
                + ProjectCommand.postExposureDelay
                + TimeSpan.FromMilliseconds(XmlConfig.instance.hardware.printTimeEstimate.msExtraLayerTime);
        }

        private static StepFunction printTimeStepFunction(int zMicrons, iProfile profile, iSupportsSet supports)
        {
            double fConstTimeBottom = (frameConstantTime(profile, true) + profile.exposureBottom).TotalSeconds;
            double fConstTimeNormal = (frameConstantTime(profile, false) + profile.exposure).TotalSeconds;

            StepFunction sf = new StepFunction();
            // Base exposure step: bottom time for the first bottomLayers, normal time after, both
            // including the per-layer constant time.
            sf.addStep(profile.bottomLayers, fConstTimeBottom, fConstTimeNormal);

            Profile prof = (Profile)profile;

            double delayNormal = prof.misc.beforeExposureDelay.TotalSeconds;

            if (prof.misc.extraBottomExposure == null)
            {
                sf.addStep(profile.bottomLayers, delayNormal, delayNormal);
            }
            else
            {
                double delayBottom = prof.misc.extraBottomExposure.beforeExposureDelay.TotalSeconds;
                // Layers covered by the extra bottom height, e.g. 0.5 mm at 50 µm gives floor(500
                // / 50) = 10 layers.
                int layers = (int)Math.Floor(1000 * prof.misc.extraBottomExposure.mmHeight / zMicrons);
                sf.addStep(layers, delayBottom, delayNormal);
            }

            if (supports != null)
            {
                TimeSpan ts = profile.extraSupportsExposure;
                if (ts > TimeSpan.Zero)
                {
                    double tipsExtra = ts.TotalSeconds;
                    supports.getSupportTipsLayers(out int nRanges, out IntPtr pRanges);
                    // Reads nRanges sLayersRange structs laid out one after another in native
                    // memory starting at pRanges.
                    sLayersRange[] lrs = Enumerable.Range(0, nRanges).Select(i => Marshal.PtrToStructure<sLayersRange>(pRanges + i * Marshal.SizeOf<sLayersRange>())).ToArray();
                    foreach (sLayersRange lr in lrs)
                        sf.addSquare(lr, tipsExtra);

                    // The totals are computed only when Debug logging is on.
                    if (Logger.instance.level >= eLogLevel.Debug)
                    {
                        int iTotalLayers = lrs.Sum(lr => lr.count);
                        Logger.Debug("Print time estimate: added extra {0} in {1}, {2} total exposure",
                                      MiscUtils.pluralString(iTotalLayers, "support tip layer"),
                                      MiscUtils.pluralString(lrs.Length, "segment"),
                                      TimeSpan.FromSeconds(iTotalLayers * tipsExtra));
                    }
                }
            }

            return sf;
        }

        public PrintTimeEstimate(int nLayers, int zMicrons, iProfile profile, iSupportsSet supports)
        {
            totalLayers = nLayers;

            var sf = printTimeStepFunction(zMicrons, profile, supports);

            stepFunction = new StepFunctionIntegral(sf.ranges(nLayers));

            m_stopwatch = Stopwatch.StartNew();

            mainLoop();
        }

        private static TimeSpan mul(TimeSpan a, int b)
        {
            return TimeSpan.FromTicks(a.Ticks * b);
        }

        public static TimeSpan estimate(float mmHeight, iProfile profile)
        {
            iSupportsSet supports = IoC.Get<RenderView>().supports;
            StepFunction sf = printTimeStepFunction(profile.layerMicrons, profile, supports);

            // Rounded up, e.g. 10.02 mm at 50 µm gives 200.4, so 201 layers.
            int nLayers = (int)Math.Ceiling(1000 * mmHeight / profile.layerMicrons);
            // Each range adds the product of its two items, and the sum is taken as seconds.
            var ts = TimeSpan.FromSeconds(sf.ranges(nLayers).Sum(t => t.Item1 * t.Item2));

            Logger.Debug("Print time estimate: {0} in {1}",
                          ts,
                          MiscUtils.pluralString(nLayers, "layer"));

            return ts;
        }

        public void progress(double val)
        {
            // val is a fraction of the print; e.g. 0.25 of 400 layers gives 100, and the integral
            // from layer 100 onward gives the remaining seconds.
            double layers = val * totalLayers;

            var estRemTime = TimeSpan.FromSeconds(stepFunction.integralToInf(layers));
            // Stored as a stopwatch time, so the shown remaining time keeps counting down between
            // progress calls.
            var estCompletionTime = m_stopwatch.Elapsed + estRemTime;

            lock (syncRoot)
            {
                estimatedCompletion = estCompletionTime;
            }
        }

        private static string printTimeSpan(TimeSpan ts)
        {
            // Once the print runs past the estimate the text stays at "0:00".
            if (ts.Ticks <= 0)
                return "0:00";
            
            // Under an hour it shows minutes and seconds, e.g. 5:07; otherwise hours, minutes and
            // seconds.
            return ts.TotalHours < 1
                ? ts.ToString(@"m\:ss")
                : ts.ToString(@"h\:mm\:ss");
        }

        /// <summary>
        /// Runs until Dispose sets shouldQuit; the flag is read under the lock once per pass.
        /// </summary>
        private async void mainLoop()
        {
            Stopwatch swThis = new Stopwatch();

            for(;;)
            {
                swThis.Restart();

                TimeSpan? ec;
                lock(syncRoot)
                {
                    if (shouldQuit)
                        break;

                    ec = estimatedCompletion;
                }

                // With no estimate, before the first progress or after pause, the text is left as
                // it is.
                if (ec != default(TimeSpan?))
                {
                    string sNewRemTime = printTimeSpan(ec.Value - m_stopwatch.Elapsed);
                    // Property change is raised only when the shown text changes, so at most once
                    // a second.
                    if (sNewRemTime != remainingTime)
                    {
                        remainingTime = sNewRemTime;
                        NotifyOfPropertyChange(() => remainingTime);
                    }
                }

                // Time spent in this pass is subtracted so passes stay about one second apart; a
                // pass longer than that is followed by none.
                TimeSpan tsWait = updateFrequency - swThis.Elapsed;
                if (tsWait > TimeSpan.Zero)
                    await Task.Delay(tsWait);
                        
            }
        }

        public string remainingTime { get; private set; }

        /// <summary>
        /// Only sets the flag; the loop ends on its next pass, up to about a second later.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                shouldQuit = true;
            }
        }

        public void pause()
        {
            lock (syncRoot)
            {
                estimatedCompletion = null;
            }
            // The text is cleared at once, and mainLoop leaves it empty until progress stores a
            // new estimate.
            remainingTime = default(string);
            NotifyOfPropertyChange(() => remainingTime);
        }

    }
}

/*
 * Static entry points for printing and homing. Each printAsync runs its printImpl through
 * Projector.instance.run. The client overload creates and disposes its own PrintContext and runs
 * the footer on failure; the context overload uses the caller's context. Both home first when
 * needed, then run the commands that printCommands yields: a header batch, one batch per layer of
 * projection and lift, then the footer. printCommands is an iterator, so its log and progress
 * calls happen as context.run pulls each command and follow real execution.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

using DallaNo.Interop;

using CmdList = System.Collections.Generic.IEnumerable<DallaNo.Print.Commands.iPrintCommand>;

using DallaNo.Print.Control;
using DallaNo.Print.Commands;
using DallaNo.Print.Project;

namespace DallaNo.Print
{
    static class Printer
    {
        /// <summary>
        /// When positive and below the layer count it caps the total; the cap is applied after the
        /// bottom loop, so e.g. 5 bottom layers, a value of 3 and 100 layers print the 5 bottom
        /// layers and no others.
        /// </summary>
        public static int dbgPrintFirstLayers = 0;

        public static bool initialize(iPrintClient client)
        {
            if (Settings.instance.miscellaneous.disableProjectorWindow)
            {
                Logger.Info("Printer initialization disabled in preferences");
                return false;
            }

            // Both initializations run even when the first fails, since both are done before the
            // check.
            bool bProjectorInit = Projector.initialize(client);

            bool bDeviceInit = Controller.selectPort(client);

            if (bProjectorInit && bDeviceInit)
            {
                client.Info("Printer initialized OK");

                return true;
            }

            client.Warning("Printer initialization failed: 3D printing not available");
            return false;
        }

        public static Task printAsync(Layers layers, iPrintClient client)
        {
            if (Projector.instance == null && !Projector.initialize(client))
                throw new ApplicationException("Projector not initialized");

            return Projector.instance.run(() => printImpl(layers, client));
        }

        /// <summary>
        /// Lets a single command go through run, and so through pause handling too.
        /// </summary>
        private static IEnumerable<iPrintCommand> single(iPrintCommand pc)
        {
            yield return pc;
        }

        private static async Task<bool> printImpl(Layers layers, iPrintClient client)
        {
            using (var context = await PrintContext.create(client))
            {
                context.projector.setLayers(layers);

                if (!context.controller.homingCycleComplete)
                {
                    client.Info("Homing cycle wasn't completed, running now…");
                    if (!await context.run(Controller.home(context.profile)))
                        return false;
                }

                if (!await context.run(printCommands(context, layers.getLayersCount(), layers.umLayerThickness)))
                {
                    // The footer runs after a failed or cancelled print; its result is ignored and
                    // false is returned either way.
                    await context.run(single(Controller.footer(context.profile)));
                    return false;
                }

                return true;
            }
        }

        public static Task<bool> printAsync(Layers layers, PrintContext context)
        {
            return Projector.instance.run(() => printImpl(layers, context));
        }

        private static async Task<bool> printImpl(Layers layers, PrintContext context)
        {
            context.projector.setLayers(layers);

            if (!context.controller.homingCycleComplete)
            {
                context.client.Info("Homing cycle wasn't completed, running now…");
                if (!await context.run(Controller.home(context.profile)))
                    return false;
            }

            return await context.run(printCommands(context, layers.getLayersCount(), layers.umLayerThickness));
        }

        public static Task<bool> homeAsync(PrintContext context)
        {
            return Projector.instance.run(() => context.run(Controller.home(context.profile)));
        }

        private static IEnumerable<iPrintCommand> printCommands(iPrintContext context, int layersCount, int layerThickness)
        {
            context.client.Info("Printing: started");

            yield return new CommandBatch(Controller.header(context.profile));
            context.client.Info("Printing: initial moves complete");

            // E.g. 200 layers give 0.005, so layer 50 reports 0.25; progress is reported before
            // each layer's batch.
            double progressMultiply = (double)1 / layersCount;

            int iLayer = 0;
            // Ends at bottomLayers or at the total layer count, whichever comes first.
            for (; iLayer < context.profile.bottomLayers && iLayer < layersCount; ++iLayer)
            {
                context.client.progress(iLayer * progressMultiply);

                // Bottom layers use exposureBottom with no extra support exposure.
                yield return new CommandBatch(
                                    new ProjectCommand(iLayer,
                                                        context.profile.beforeExposureDelay(layerThickness, iLayer),
                                                        context.profile.exposureBottom,
                                                        TimeSpan.Zero),
                                    Controller.liftSequence(context.profile, layerThickness, true)
                                    );
            }

            if (dbgPrintFirstLayers > 0 && dbgPrintFirstLayers < layersCount)
                layersCount = dbgPrintFirstLayers;

            if (iLayer >= 0)
                context.client.Info("Printing: bottom {0} complete", MiscUtils.pluralString(iLayer, "layer"));

            for (; iLayer < layersCount; ++iLayer)
            {
                context.client.progress(iLayer * progressMultiply);

                // Normal layers add extraSupportsExposure and use the non-bottom lift sequence.
                yield return new CommandBatch(
                                   new ProjectCommand(iLayer,
                                                       context.profile.beforeExposureDelay(layerThickness, iLayer),
                                                       context.profile.exposure,
                                                       context.profile.extraSupportsExposure),
                                   Controller.liftSequence(context.profile, layerThickness, false)
                                   );
            }

            context.client.Info("Printing: all layers done");

            yield return Controller.footer(context.profile);
            // Logged only when run asks for the next command after the footer, so a run that stops
            // early never logs it.
            context.client.Info("Printing complete, the arm has been lifted.");
        }
    }
}

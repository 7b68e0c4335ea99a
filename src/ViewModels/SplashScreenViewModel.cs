/*
 * Shows a loading screen while startup work runs on a thread-pool thread. That work applies the
 * XML config, loads the settings profile, initializes the printer and creates the native
 * application from the view config, then registers it with the bootstrapper together with its
 * model config. On success the completion callback runs and the screen closes itself. On failure
 * the error is logged and shown in the failed state until actOK closes the screen. Startup is
 * padded so that the screen stays up for at least 2.5 seconds.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Microsoft.Win32;
using DallaNo.Interop;
using DallaNo.Print;

namespace DallaNo.ViewModels
{
    public class SplashScreenViewModel : Screen
    {
        public enum eVisualStates : byte { StateLoading, StateFailed };
        static readonly TimeSpan tsMinSplashScreen = TimeSpan.FromSeconds(2.5);

        private readonly Action m_complete;

        public SplashScreenViewModel(Action actCompleted)
        {
            m_complete = actCompleted;
        }

        public eVisualStates visualState { get; private set; }
        public string errorMessage { get; private set; }
        
        /// <summary>
        /// Exceptions are caught here, and on failure the screen stays open showing the
        /// error until actOK.
        /// </summary>
        protected override async Task OnActivateAsync(CancellationToken ct)
        {
            try
            {
                // Task.Run keeps the blocking startup work, including the padding sleep, off the
                // UI thread.
                await Task.Run(() => initializeStuff());
            }
            catch (Exception ex)
            {
                Logger.logError(ex, "Fatal error during startup");
                var sb = new StringBuilder();
                sb.AppendLine("Unable to start the application.");
                sb.AppendLine(ExceptionHandler.errorMessage(ex));
                errorMessage = sb.ToString();

                visualState = eVisualStates.StateFailed;
                NotifyOfPropertyChange(() => errorMessage);
                NotifyOfPropertyChange(() => visualState);
                return;
            }

            // The completion callback runs before the screen closes itself with a true result.
            m_complete();
            TryCloseAsync(true);
        }

        public void actOK()
        {
            // Closes with false, unlike the success path, which passes true.
            TryCloseAsync(false);
        }

        private static void readConfig()
        {
            var config = XmlConfig.instance;
            MainWindowViewModel.initOverlays(config.debugOverlays);
            // A value of 0 or less leaves Printer.dbgPrintFirstLayers unchanged.
            if (config.cheats.printFirstLayers > 0)
            {
                Printer.dbgPrintFirstLayers = config.cheats.printFirstLayers;
            }
            // Hardware and view controller settings are applied only when their sections are
            // present in the config.
            initHardware(config.hardware);
            initViewController(config.viewController);
            initProjectors(config.projectors);
        }

        private static void initHardware(XmlConfig.Hardware config)
        {
            if (null != config)
            {
                DallaNo.Print.Control.MotorsController.setConfig(config);
            }
        }

        private static void initViewController(XmlConfig.ViewController config)
        {
            if (null != config)
            {
                DallaNo.ViewControllers.CameraController.init(config);
            }
        }
        private static void initProjectors(XmlConfig.Projectors config)
        {
            // Projector models are initialized only for a non-empty list read from
            // XmlConfig.instance; the post-exposure delay is set in every case.
            var arr = XmlConfig.instance.projectors.projectors;
            if (arr != null && arr.Length > 0)
            {
                DallaNo.Print.Project.ProjectorModels.init(arr);
            }
            DallaNo.Print.Commands.ProjectCommand.setPostExposureDelay(XmlConfig.instance.projectors.msPostExposureDelay);
        }
        private void initializeStuff()
        {
            var swTotal = Stopwatch.StartNew();

            readConfig();
            Settings.loadProfile();
            Printer.initialize(new PrintClientImpl(this));
            {
                iWELLEVIOApp j3dapp = null;
                // The native application is created while the XML stream is open, and both streams
                // are disposed right after creation.
                using (var xmlStream = XmlViewConfig.readStream())
                using (StreamForRead stream = new StreamForRead(xmlStream, true))
                {
                    j3dapp = api.createApplication(stream);
                }
                Logger.Info("createApplication succeeded, config loaded");
                ModelConfig mcfg;
                j3dapp.getModelConfig(out mcfg);
                Logger.Info("{0}", mcfg);

                AppBootstrapper.current.registerInstance(j3dapp);

                iModelConfig iMCfg = mcfg.asInterface();

                // The model config receives the work area size from settings before it is
                // registered.
                iMCfg.updateWorkAreaSize(Settings.instance.workAreaSize);
                AppBootstrapper.current.registerInstance(iMCfg);

                MiscUtils.loadBaseModelResource(j3dapp, "DallaNo.Data.base-block.stl.gz");
            }
            
            TimeSpan elapsed = swTotal.Elapsed;
            // Example: if startup took 0.8 s, the thread sleeps another 1.7 s to reach the 2.5 s
            // minimum; at 2.5 s or more there is no wait.
            if (elapsed < tsMinSplashScreen)
            {
                TimeSpan wait = tsMinSplashScreen - elapsed;
                Thread.Sleep(wait);
            }
        }
    }
}

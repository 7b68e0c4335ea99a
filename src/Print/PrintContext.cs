/*
 * Owns the hardware used for one print: the projector serial controller, a sleep blocker, the
 * printer port and the motors controller. create() runs the constructor, which powers on the
 * projector and opens the port, then initAsync, which waits for the projector window. Any failure
 * in either step disposes what was opened and rethrows. run() executes commands in order, and
 * after each one asks client.ipc.processPause, stopping at the first false. printFinished can
 * power the projector off when automatic shutdown is set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.Print.Control.Locate;
using DallaNo.Print.Project;

using CmdList = System.Collections.Generic.IEnumerable<DallaNo.Print.Commands.iPrintCommand>;

namespace DallaNo.Print
{
    class PrintContext : iPrintContext, IDisposable
    {
        private readonly iPrintClient m_client;
        private readonly iBeldelinPort m_port;
        private readonly MotorsController m_controller;
        private readonly DisableSleep m_awake;
        private iProjectWindow m_projector;

        private readonly ProjectorController projController;
        /// <summary>
        /// Set after power-on so that tryInitProjector retries with waits while the projector
        /// starts.
        /// </summary>
        private bool justPoweredOn = false;

        private bool m_autoShutdown = false;

        private readonly iProfile m_profile = Settings.instance.printProfile.profile;

        private PrintContext(iPrintClient client)
        {
            var projectorSerialPort = DeviceSelector.projectorPort;
            // Without a projector port printing still goes on; power control is then skipped, and
            // hasSetup and printFinished check for the null controller.
            if (projectorSerialPort == null)
            {
                Logger.Warning("Projector serial port not found");
            }
            else
            {
                // A port that cannot be opened is logged and leaves projController null.
                try
                {
                    projController = new ProjectorController(projectorSerialPort);
                }
                catch (Exception ex)
                {
                    Logger.logWarning(ex, "Unable to open the projector COM port");
                }
            }

            try
            {
                if (projController != null)
                {
                    Logger.Debug("Using projector serial interface {0} \"{1}\"", projectorSerialPort.portName, projectorSerialPort.name);

                    projController.power(ePowerCommand.On);
                    justPoweredOn = true;
                }

                m_awake = new DisableSleep();
                m_client = client;
                m_port = new SolusPort(client, DeviceSelector.getPort(client));
                m_controller = DeviceSelector.motorsController;
            }
            catch (Exception ex)
            {
                // Whatever was created before the failure is disposed here and the fields cleared,
                // so the exception leaves nothing open.
                Logger.logError(ex, "Unable to create print context");

                if (m_port != null)
                {
                    m_port.Dispose();
                    m_port = null;
                    m_controller = null;
                }

                if (m_awake != null)
                {
                    m_awake.Dispose();
                    m_awake = null;
                }

                if (projController != null)
                {
                    projController.Dispose();
                    projController = null;
                }

                throw;
            }
        }

        private async Task initAsync()
        {
            if (!await tryInitProjector())
                throw new ProjectorInitializeException();

            m_projector = Projector.instance.window;
        }

        public static async Task<PrintContext> create(iPrintClient client)
        {
            var context = new PrintContext(client);
            try
            {
                await context.initAsync();
            }
            catch
            {
                // A projector that fails to start leaves nothing open.
                context.Dispose();
                throw;
            }
            return context;
        }

        /// <summary>
        /// Delays of 0.1, 0.2, 0.2 and 0.5 s add up to 1 s, then 14 more of 1 s follow, so about 15
        /// s in all.
        /// </summary>
        private static IEnumerable<TimeSpan> projectorWaitTimes()
        {
            yield return TimeSpan.FromSeconds(0.1);
            yield return TimeSpan.FromSeconds(0.2);
            yield return TimeSpan.FromSeconds(0.2);
            yield return TimeSpan.FromSeconds(0.5);
            for (int i = 0; i < 14; ++i)
                yield return TimeSpan.FromSeconds(1);
        }

        private async Task<bool> tryInitProjector()
        {
            if (Projector.isRunning())
                return true;

            // An attempt counts only if the projector is running afterwards.
            Func<bool> tryInit = () => Projector.initialize(client) && Projector.isRunning();

            // After a power-on there are 18 attempts, each followed by a delay, and a last one
            // below, 19 in all; otherwise the list is empty and only the last attempt is made.
            foreach (var dt in justPoweredOn ? projectorWaitTimes() : new TimeSpan[0])
            {
                if (tryInit())
                    return true;

                await Task.Delay(dt);
            }

            return tryInit();
        }

        public void Dispose()
        {
            if (m_awake != null)
                m_awake.Dispose();

            if (m_port != null)
                m_port.Dispose();

            if (projController != null)
                projController.Dispose();
        }

        public iPrintClient client => m_client;
        public iBeldelinPort port => m_port;
        public MotorsController controller => m_controller;
        public iProjectWindow projector => m_projector;
        public iProfile profile => m_profile;

        public Task<bool> controlHome(iPrintClient client)
        {
            return run(Controller.home(Settings.instance.printProfile.profile));
        }

        /// <summary>
        /// Stops at the first command that fails or at a cancelled pause, returning false; an empty
        /// list returns true.
        /// </summary>
        public async Task<bool> run(CmdList commands)
        {
            foreach(var cmd in commands)
            {
                if (!await cmd.exec(this))
                    return false;

                if (!await client.ipc.processPause(this))
                    return false;
            }

            return true;
        }

        public bool automaticShutdown => m_autoShutdown;
        public void setAutoShutdown(bool v)
        {
            m_autoShutdown = v;
        }

        public async Task printFinished()
        {
            if (!m_autoShutdown)
                return;

            if (projController == null)
            {
                Logger.Warning("Unable to shut down the projector: COM interface not initialized");
                return;
            }

            // The off command is sent three times, 250 ms apart, taking about half a second.
            projController.power(ePowerCommand.Off);
            await Task.Delay(250);
            projController.power(ePowerCommand.Off);
            await Task.Delay(250);
            projController.power(ePowerCommand.Off);
        }

        /// <summary>
        /// False rather than an exception when no projector controller was opened.
        /// </summary>
        public bool hasSetup => projController?.hasSetup == true;
        /// <summary>
        /// setup and queryLampHours use projController directly, so they need a controller.
        /// </summary>
        public Task setup() => projController.setup();

        public Task<double> queryLampHours() => projController.queryLampHours();
    }
}

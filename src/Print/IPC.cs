/*
 * Coordinates pausing, resuming and stopping a running print with the print loop, which calls
 * processPause after each command. pause() and stop() create a pair of completion sources under
 * syncRoot. processPause takes the pause source, lifts the arm and then releases the pause caller.
 * It then waits for either the unpause task or manual move commands queued through a BufferBlock.
 * resume() completes the unpause task with true and stop() with false, which makes processPause
 * report cancellation; manual commands are accepted only while the unpause source is set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using DallaNo.Print.Commands;
using DallaNo.Print.Control;

using CmdList = System.Collections.Generic.IEnumerable<DallaNo.Print.Commands.iPrintCommand>;

namespace DallaNo.Print
{
    class IPC : iIpcForServer
    {
        /// <summary>
        /// Set by pause() or stop() and set back to null by processPause, so each request is taken
        /// by one processPause call.
        /// </summary>
        private TaskCompletionSource<bool> m_tcsPause = null;
        /// <summary>
        /// Non-null while a pause has been requested or is active; resume() and stop() clear it,
        /// and pause() and manualCommand test it.
        /// </summary>
        private TaskCompletionSource<bool> m_tcsUnpause = null;
        // The tasks of the latest request, kept after the print loop takes it and after resume()
        // or stop() clears m_tcsUnpause.
        private Task<bool> m_taskPause = null;
        private Task<bool> m_taskUnpause = null;

        private readonly object syncRoot = new object();
        /// <summary>
        /// Filled by manualCommand from any thread and drained only by processPauseImpl while
        /// paused.
        /// </summary>
        private readonly BufferBlock<ManualCommand> m_manualCommands = new BufferBlock<ManualCommand>();

        public IPC() { }

        Task<bool> iIpcForServer.processPause(iPrintContext context)
        {
            Task<bool> taskUnpause;

            TaskCompletionSource<bool> tcsPause;

            lock (syncRoot)
            {
                // No pending request: the print loop continues at once with a completed true task.
                if (m_tcsPause == null)
                    return trueTask;

                // Both values are copied under the lock so that resume() or stop() clearing the
                // fields afterwards does not change what this pause waits on.
                taskUnpause = m_taskUnpause;
                tcsPause = m_tcsPause;
                m_tcsPause = null;
            }

            context.client.Info("Printing is paused…");
            return processPauseImpl(context, tcsPause, taskUnpause);
        }

        private async Task<bool> processPauseImpl(iPrintContext context, TaskCompletionSource<bool> tcsPause, Task<bool> taskUnpause)
        {
            // Captures the position before the lift so it can be restored on resume; if this is
            // null it is captured again before the first manual command.
            iPrintCommand cmdRestoreState = context.controller.getCurrentStateCommand();

            bool ok = false;
            try
            {
                ok = await Controller.pausedLiftCommand(context.profile).exec(context);
            }
            finally
            {
                // The caller of pause() is released only after the lift has ended, never before,
                // and also when it failed.
                tcsPause.SetResult(ok);
            }
            if (!ok)
                return ok;

            context.client.Info("The arm has been lifted.");

            while (true)
            {
                var cancelReceive = new CancellationTokenSource();
                Task<ManualCommand> taskManualCommand = m_manualCommands.ReceiveAsync(cancelReceive.Token);

                // Whichever finishes first wins: an unpause ends the wait loop, a received command
                // is run and the loop waits again.
                if (await Task.WhenAny(taskUnpause, taskManualCommand) == taskUnpause)
                {
                    // The pending receive is cancelled, so it takes no command sent during a later
                    // pause; its cancellation is not observed.
                    cancelReceive.Cancel();
                    taskManualCommand.IgnoreExceptions();

                    // flush any manual commands remaining in the queue
                    while (m_manualCommands.TryReceive(out ManualCommand cmdUnused))
                    { }

                    // True comes from resume(), false from stop().
                    if (taskUnpause.Result)
                        break;

                    context.client.Info("Printing canceled");

                    return false;
                }

                if (cmdRestoreState == null)
                    cmdRestoreState = context.controller.getCurrentStateCommand();

                // Each manual command is awaited before the next receive, so commands run one at a
                // time in the order they were posted.
                await taskManualCommand.Result.exec(context);
            }

            context.client.Info("Restoring state after pause");

            // The saved state is restored only after resume(); a failed restore stops the print.
            ok = await cmdRestoreState.exec(context);
            if (!ok)
                return false;

            context.client.Info("Printing resumed");

            return true;
        }

        public Task pause()
        {
            lock (syncRoot)
            {
                // A second call while pausing or paused keeps the sources that the print loop
                // waits on, and returns the task of the same lift.
                if (m_tcsUnpause == null)
                {
                    m_tcsPause = new TaskCompletionSource<bool>();
                    m_tcsUnpause = new TaskCompletionSource<bool>();
                    m_taskPause = m_tcsPause.Task;
                    m_taskUnpause = m_tcsUnpause.Task;
                }
                return m_taskPause;
            }
        }

        public void resume()
        {
            TaskCompletionSource<bool> tcsUnpause;

            lock (syncRoot)
            {
                // resume() without a pending pause is an error for the caller.
                if (m_tcsUnpause == null)
                    throw new ApplicationException("Not paused");

                tcsUnpause = m_tcsUnpause;
                m_tcsUnpause = null;
            }

            // The print loop leaves the wait with true and restores the state.
            tcsUnpause.TrySetResult(true);
        }

        public async Task stop()
        {
            Task taskPause;

            lock (syncRoot)
            {
                // Stop while pausing or paused: the unpause task gets false, processPause returns
                // false and the run ends; this call returns at once without waiting for the lift.
                if (m_tcsUnpause != null)
                {
                    m_tcsUnpause.TrySetResult(false);
                    m_tcsUnpause = null;
                    return;
                }

                // Stop while printing: a pause request is created with its unpause already false.
                // The next processPause lifts the arm, sees false and cancels; this call returns
                // once the lift has ended.
                m_tcsPause = new TaskCompletionSource<bool>();
                m_tcsUnpause = new TaskCompletionSource<bool>();
                m_tcsUnpause.SetResult(false);
                taskPause = m_taskPause = m_tcsPause.Task;
                m_taskUnpause = m_tcsUnpause.Task;
            }

            await taskPause;
        }

        public Task<bool> manualCommand(iPrintCommand cmd)
        {
            // Only move commands are accepted; any other command type throws before anything is
            // queued.
            if (!(cmd is MoveCommandBase))
                throw new ArgumentException("Only move manual commands are supported.");

            lock (syncRoot)
            {
                if (m_tcsUnpause == null)
                    throw new ApplicationException("Not paused");
            }

            ManualCommand mc = new ManualCommand(cmd);
            m_manualCommands.Post(mc);
            // The caller's task completes when processPauseImpl runs the command, with its result
            // or its exception.
            return mc.completionSource.Task;
        }

        private static readonly Task<bool> trueTask = Task.FromResult(true);

        /// <summary>
        /// A struct whose copies share one completion source, so the copy received from the queue
        /// completes the caller's task.
        /// </summary>
        private struct ManualCommand
        {
            public readonly iPrintCommand cmd;
            public readonly TaskCompletionSource<bool> completionSource;

            public ManualCommand(iPrintCommand cmd)
            {
                this.cmd = cmd;
                completionSource = new TaskCompletionSource<bool>();
            }

            public async Task exec(iPrintContext context)
            {
                try
                {
                    // A failing command faults the caller's task instead of ending the pause loop.
                    completionSource.SetResult(await cmd.exec(context));
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            }
        }
    }
}

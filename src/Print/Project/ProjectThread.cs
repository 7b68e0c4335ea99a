using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo.Print.Project {

    // This context is used for running the projector window
    // in the separate thread, and interacting with it. 

    //################################################################################################

    internal class ProjectThread : iProjector, IDisposable {

        private readonly Rectangle m_screenBounds;
        private readonly TaskCompletionSource<bool> m_tcsThreadQuit = new TaskCompletionSource<bool>();
        private readonly Thread m_thread;
        private ProjectWindow m_window;
        private TaskCompletionSource<bool> m_tcsThreadStarted;

        public readonly string displayId;
        public readonly string displayName;

        //---

        public ProjectThread(System.Windows.Forms.Screen screen, string monitorName) {
            displayId = screen.DeviceName;
            displayName = monitorName;
            m_screenBounds = screen.Bounds;

            m_tcsThreadStarted = new TaskCompletionSource<bool>();

            // create thread....
            m_thread = new Thread(threadMain) {
                Name = "Projector Thread",
                Priority = ThreadPriority.AboveNormal,
                IsBackground = true
            };
            // WPF windows need an STA thread; this must be set before Start() or the window
            // creation in threadMain fails.
            m_thread.SetApartmentState(ApartmentState.STA);
            // ...and start it
            m_thread.Start();

            // Blocks the caller until threadMain has created the window, so m_window is set once
            // the constructor returns; a failure there is rethrown here wrapped in an
            // AggregateException.
            m_tcsThreadStarted.Task.Wait();
            // Dropped after start-up because it is only resolved once; later code never touches
            // it.
            m_tcsThreadStarted = null;
        }


        private void threadMain() {
            try {
                // create synchronization context to use with the dispatcher
                var ctx = new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher);
                SynchronizationContext.SetSynchronizationContext(ctx);

                // create projector window
                m_window = new ProjectWindow(m_screenBounds);

                // resolve promise indicating that the thread has successfully started
                m_tcsThreadStarted.SetResult(true);
            }
            catch (Exception exn) {
                // resolve promise with error indicating that the thread has failed to start
                m_tcsThreadStarted.SetException(exn);
                // With no window there is nothing to pump or close, so the thread ends here.
                return;
            }

            // Pumps messages for the window until the dispatcher shuts down, which Dispose
            // triggers via ReallyClose.
            Dispatcher.Run();

            Logger.Info("Projector thread is shutting down");
            // Faulting this promise makes any pending run() call end with this error instead of
            // waiting forever on a task the dead dispatcher will never complete.
            m_tcsThreadQuit.SetException(new ApplicationException(
                "The projector thread has quit.\n" +
                "Possible reason — the projector might be unplugged from the PC, or switched off.\n" +
                "Please check the cables."
            ));

            // notify Projector class (main thread) that we've exited
            Execute.BeginOnUIThread(Projector.terminate);
        }

        //---

        public void Dispose() {
            // Null only if the window was never created, and then there is no dispatcher to close
            // it on.
            if (m_window != null) {
                // close projector window
                Action fn = () => {
                    // Both calls must run on the projector thread, which owns the window.
                    m_window.Hide();
                    m_window.ReallyClose();
                };

                // issue a "close" command to the projector thread
                m_window.Dispatcher.BeginInvoke(fn);
                // wait until the thread quits
                m_thread.Join();
            }
        }


        //################################################################################################

        public iProjectWindow window => m_window;

        //---
        private Task runAsync(Action act) {
            // Guards calls made when the window was never created; an exception in the constructor
            // means this path is not normally reached.
            if (m_window == null) {
                throw new ApplicationException("Projector not running");
            }

            var tcs = new TaskCompletionSource<bool>();
            // Exceptions are captured into the task rather than thrown on the projector thread,
            // where nothing would catch them and the dispatcher would stop.
            Action fn = () => {
                try {
                    act();
                    tcs.SetResult(true);
                }
                catch (Exception exn) {
                    tcs.SetException(exn);
                }
            };
            // Fire-and-forget post; the returned task only completes once the dispatcher runs fn.
            m_window.Dispatcher.BeginInvoke(fn);
            return tcs.Task;
        }

        //---

        public Task showBlack() {
            return runAsync(() => {
                m_window.showBlack();
            });
        }

        //---

        public Task showWhite() {
            return runAsync(() => {
                m_window.showWhite();
            });
        }

        //---

        public Task previewGradient(GradientParams dark, GradientParams light) {
            return runAsync(() => {
                m_window.previewGradient(dark, light);
            });
        }

        //---

        public Task resetGradient() {
            return runAsync(() => {
                m_window.resetGradient();
            });
        }

        //---

        public Task showRedGrid() {
            return runAsync(() => {
                m_window.showRedGrid();
            });
        }

        //---

        private async void runImpl(TaskCompletionSource<bool> tcs, Func<Task<bool>> fn) {
            try {
                var ret = await fn();
                tcs.SetResult(ret);
            }
            catch (Exception exn) {
                tcs.SetException(exn);
            }
        }

        public async Task<bool> run(Func<Task<bool>> fn) {
            if (m_window == null) {
                throw new ApplicationException("Projector not running");
            }

            var tcs = new TaskCompletionSource<bool>();

            Action act = () => {
                runImpl(tcs, fn);
            };
            m_window.Dispatcher.BeginInvoke(act);

            // "select" between the fn's TCS and m_tcsThreadQuit, returning the first one
            // to resolve; thus, we detect the situation when the thread has quit on 
            // its own, rather than by a call to showSomething() etc.
            // Then, the exception is thrown from the thread quitting, rather than from fn() 
            var taskResult = tcs.Task;
            var taskQuit = m_tcsThreadQuit.Task;
            // Result of the first finished task: if it is the quit task, accessing Result throws
            // its exception wrapped in an AggregateException.
            return (await Task.WhenAny(taskResult, taskQuit)).Result;
        }

        //---

        public Task distortionSetParams(DistortionParams dist) {
            return runAsync(() => {
                m_window.distortionSetParams(dist);
            });
        }

        //---

        public Task showSingleSlice(Layers layers, int n, bool onlyTips) {
            // The window is captured once here, before the work is queued.
            iProjectWindow wnd = m_window;
            return runAsync(() => {
                wnd.setLayers(layers);
                wnd.showSlice(n, onlyTips);
            });
        }

    } // ProjectThread
}

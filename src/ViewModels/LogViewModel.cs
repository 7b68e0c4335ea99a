/*
 * Shows the logger's messages in a screen titled "Diagnostic Log" by default. While the screen is
 * active, each message raised by the shared Logger goes to the LogVM's append. Deactivation
 * unhooks it, so a hidden screen stops collecting.
 */
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Interop;

namespace DallaNo.ViewModels {
    public class LogViewModel : Screen {
        public LogViewModel(string displayName = "Diagnostic Log") {
            DisplayName = displayName;
        }

        public LogVM log { get; private set; } = new LogVM();

        protected override async Task OnActivateAsync(CancellationToken ct) {
            await base.OnActivateAsync(ct);
            Logger.instance.evtMessage += log.append;
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken ct) {
            await base.OnDeactivateAsync(close, ct);
            Logger.instance.evtMessage -= log.append;
        }

        public void clear() {
            // Empties only the collected entries; the logger subscription is left as it is.
            log.entries.Clear();
        }
    }
}

/*
 * Lets the user choose which connected display is the main one and which is the projector, then
 * saves that pair in Settings. The constructor lists the screens by monitor name and throws when
 * there are fewer than two screens or when two screens share a name. When both saved displays are
 * still connected, it preselects them. A saved name that no longer matches a screen adds a line to
 * a warning, which is shown once the view is ready. Saving or resetting shows a message asking the
 * user to restart.
 */
using Caliburn.Micro;
using DallaNo.Print.Project;
using System;
using System.Linq;
using System.Text;

namespace DallaNo.ViewModels
{
    public class HelpDisplaysViewModel : Screen
    {
        /// <summary>
        /// Filled in the constructor and shown in OnViewReady rather than during construction; it
        /// stays null when every saved name was found.
        /// </summary>
        private string startupWarning;

        public HelpDisplaysViewModel()
        {
            // The designer gets two sample names and skips screen enumeration and settings.
            if (Execute.InDesignMode)
            {
                allDisplays = new[] { "HP ENVY 27s Display", "Generic PnP Monitor" };
                return;
            }

            var screens = System.Windows.Forms.Screen.AllScreens;
            if (screens.Length < 2)
                throw new ApplicationException("Only 1 screen was found.\r\nPlease ensure the projector is powered on,\r\nand the desktop is extended onto both displays.");

            var names = new MonitorNames();
            allDisplays = screens.Select(s => names[s.DeviceName]).ToArray();
            // Choices are made by name, so two screens with the same name could not be told apart;
            // names A, A, B give duplicated = [A], and construction fails.
            var duplicated = allDisplays.GroupBy(s => s)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToArray();
            if (duplicated.Length > 0)
                throw new ApplicationException(
                    $"{MiscUtils.pluralString(duplicated.Length, "display")} have identical names: {string.Join(", ", duplicated)}.\r\nInstalling monitor drivers might help.");

            var dispCfg = Settings.instance.displays;
            var sbWarning = new StringBuilder();
            // With no saved pair, both selections stay null and the user must pick both before OK
            // succeeds.
            if (dispCfg != null)
            {
                selectedMain = selection(dispCfg.main, sbWarning, "main display");
                selectedProjector = selection(dispCfg.projector, sbWarning, "the projector");
                if (sbWarning.Length > 0)
                    startupWarning = sbWarning.ToString();
            }
        }

        protected override void OnViewReady(object view)
        {
            base.OnViewReady(view);
            if(startupWarning != null)
                showMessage(startupWarning, System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns val only when it names a connected display; an empty value gives null silently,
        /// while an unknown one gives null and adds a warning line, separated from earlier lines by
        /// a newline.
        /// </summary>
        private string selection(string val, StringBuilder sbWarning, string target)
        {
            if (MiscUtils.isEmpty(val))
                return null;

            if (allDisplays.Contains(val))
                return val;

            if (sbWarning.Length > 0)
                sbWarning.Append('\n');

            sbWarning.AppendFormat("The config value for {0} says \"{1}\" but the display is not currently connected.", target, val);
            return null;
        }

        public string[] allDisplays { get; private set; }

        public string selectedMain { get; set; }

        public string selectedProjector { get; set; }

        private void showMessage(string what, System.Windows.MessageBoxImage img)
        {
            MiscUtils.showMessageBox(this, what, "Displays configuration", System.Windows.MessageBoxButton.OK, img);
        }

        private void showUpdatedInfoMessage()
        {
            showMessage("The displays configuration has been updated.\r\nPlease restart DallaNo.", System.Windows.MessageBoxImage.Information);
        }

        public void actOk()
        {
            // Both displays must be chosen and must differ before anything is written; on failure
            // the dialog stays open.
            if (MiscUtils.isEmpty(selectedMain) || MiscUtils.isEmpty(selectedProjector))
            {
                showMessage("Please select both main display, and the projector.", System.Windows.MessageBoxImage.Error);
                return;
            }

            if (selectedMain == selectedProjector)
            {
                showMessage("Please select different displays.", System.Windows.MessageBoxImage.Error);
                return;
            }

            var c = new Settings.Displays();
            c.main = selectedMain;
            c.projector = selectedProjector;
            Settings.instance.displays = c;
            Settings.instance.save();
            showUpdatedInfoMessage();
            TryCloseAsync();
        }

        public void actCancel()
        {
            TryCloseAsync();
        }

        /// <summary>
        /// Clears and saves only when a saved pair exists, so the restart notice appears only if
        /// something changed; the dialog closes in either case.
        /// </summary>
        public void actReset()
        {
            if (Settings.instance.displays != null)
            {
                Settings.instance.displays = null;
                Settings.instance.save();
                showUpdatedInfoMessage();
            }

            TryCloseAsync();
        }
    }
}

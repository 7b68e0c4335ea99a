/*
 * Keeps a most-recent-first list of file paths, loaded line by line from a settings stream at
 * construction and written back after each change. Paths compare case-insensitively, and re-adding
 * a listed path moves it to the front. Adding a new path trims the list to eight entries. Choosing
 * an item through the command raises evtOpenRecentFile with its full path.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Caliburn.Micro;
using DallaNo.Utils;

namespace DallaNo.ViewModels {
    public class RecentFileItem {
        public readonly string pathFull;
        /// <summary>
        /// Display text, built on the first ToString call and reused afterwards.
        /// </summary>
        private string m_compacted;

        public RecentFileItem(string full) {
            pathFull = full;
        }

        public override string ToString() {
            return m_compacted ?? (m_compacted = CompactPath.compact(pathFull));
        }

        /// <summary>
        /// Comparison ignores case under the current culture, so "A.stl" and "a.STL" count as the
        /// same file.
        /// </summary>
        public bool same(string path) {
            return pathFull.Equals(path, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    public class RecentFilesVM : PropertyChangedBase {
        private const int maxRecentFilesToKeep = 8;
        private readonly string path;
        private ICommand _importRecentItemCommand;

        public RecentFilesVM(string path) {
            this.path = path;
            items = new ObservableCollection<RecentFileItem>();
            // In the designer, sample entries are shown and no settings are read.
            if (Execute.InDesignMode) {
                items.Add(new RecentFileItem(@"C:\Z\Lansalix\LansaLix\Windows\LansaLix\bin\Release\System.Windows.Interactivity.dll"));
                items.Add(new RecentFileItem(@"C:\Z\Lansalix\LansaLix\Windows\LansaLix\bin\Release\System.Interactivity.dll"));
                items.Add(new RecentFileItem(@"C:\Z\Lansalix\LansaLix\Windows\LansaLix\bin\Release\System.dll"));
                return;
            }
            // Lines are added in stored order, and write stores the list front to back, so the
            // most recent file stays first.
            AppSettings.read(path, stm => {
                var lines = AppSettings.readLines(stm);
                foreach (var line in lines) {
                    var item = new RecentFileItem(line);
                    items.Add(item);
                }
            });
        }

        public ObservableCollection<RecentFileItem> items { get; private set; }

        public ICommand cmdOpenCommand {
            // Created on first access and reused. The command parameter must be a RecentFileItem.
            get { return _importRecentItemCommand ?? (_importRecentItemCommand = new DelegateCommand(openImpl)); }
        }

        public bool isEnabled {
            get { return items != null && items.Count > 0; }
        }

        public event Action<string> evtOpenRecentFile;

        /// <summary>
        /// The event is copied to a local, so the null test and the call use the same handler list.
        /// </summary>
        private void openImpl(object parameter) {
            var evt = evtOpenRecentFile;
            var file = ((RecentFileItem)parameter);
            if (evt != null)
                evt(file.pathFull);
        }

        /// <summary>
        /// Linear search using same; returns -1 when the path is absent.
        /// </summary>
        private int findIndex(string path) {
            for (int i = 0; i < items.Count; ++i) {
                if (items[i].same(path))
                    return i;
            }
            return -1;
        }

        public void add(string path) {
            // Holds isEnabled before the change, so it is true when the list was not empty;
            // notification fires only on empty to non-empty.
            bool wasEnabled = isEnabled;
            int idx = findIndex(path);
            if (idx >= 0) {
                var item = items[idx];
                items.RemoveAt(idx);
                // An existing entry moves to the front without being duplicated, and the count
                // stays the same.
                items.Insert(0, item);
            } else {
                items.Insert(0, new RecentFileItem(path));
                // When the insert pushes the count above eight, the oldest entry at the end is
                // dropped.
                if (items.Count > maxRecentFilesToKeep) {
                    items.RemoveAt(items.Count - 1);
                }
            }
            write();
            if (!wasEnabled)
                NotifyOfPropertyChange(() => isEnabled);
        }

        public bool remove(string path) {
            var idx = findIndex(path);
            if (idx < 0)
                return false;
            items.RemoveAt(idx);
            write();
            // Raised only when this removal emptied the list.
            if (!isEnabled)
                NotifyOfPropertyChange(() => isEnabled);
            return true;
        }

        public bool isListed(string path) {
            var idx = findIndex(path);
            return idx >= 0;
        }

        public void clear() {
            items.Clear();
            // Also empties the stored list, since write saves the current, now empty, items.
            write();
        }

        /// <summary>
        /// Rewrites the whole stored list in display order, one full path per line.
        /// </summary>
        private void write() {
            AppSettings.write(path, stm => {
                AppSettings.writeLines(stm, items.Select(i => i.pathFull));
            });
        }
    }
}

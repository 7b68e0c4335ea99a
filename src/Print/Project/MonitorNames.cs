using System;
using System.Collections.Generic;
using DallaNo.Interop;

namespace DallaNo.Print.Project {

    // this class resolves DXGI output IDs into monitor names, using the function 
    // provided by C-side DLL: result is an array of {ID, Name} pairs

    //################################################################################################

    internal class MonitorNames {
        private readonly Dictionary<string, string> m_dict =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        //---

        public MonitorNames() {
            try {
                // The array is flat: even indices hold IDs and odd indices hold names, so
                // {"A","X","B","Y"} maps A to X and B to Y.
                api.getMonitorNames(out var ar);
                if (ar == null) {
                    // if this happens for whatever reason,
                    // getName() would return its argument
                    //
                    Logger.Warning("getMonitorNames returned null, monitor names unavailable");
                    return;
                }

                // With an odd length, the final i + 1 is out of range; the exception is caught
                // below, and the pairs already stored are kept.
                for (int i = 0; i < ar.Length; i += 2) {
                    // Indexer assignment, so a duplicate ID keeps its last name; lookups ignore
                    // case.
                    m_dict[ar[i]] = ar[i + 1];
                }
            }
            catch (Exception exn) {
                // Any failure leaves the dictionary empty or partly filled, so getName() falls
                // back to returning the ID itself.
                Logger.logError(exn, "MonitorNames..ctor failed");
            }
        }

        //---

        public string this[string id] => getName(id);

        private string getName(string id) {
            if (m_dict.TryGetValue(id, out var name)) {
                return name;
            }

            return id;
        }

        public bool tryGetName(string id, out string name) {
            return m_dict.TryGetValue(id, out name);
        }

    } // MonitorNames
}

/*
 * Looks for a newer build of the application at a configured web location. check downloads a
 * one-line index file chosen by the beta setting, parses it into a NewVersion and returns it only
 * when it is newer than the running assembly; upgradeMessageBox words it as a prompt. Silent
 * checks are throttled through two registry values, the last attempt time and the last valid index
 * line, which is reused instead of downloading within 15 minutes.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace DallaNo {
    static class UpdateCheck {
        /// <summary>
        /// File names are appended to this by plain concatenation, so it has to end with its own
        /// separator.
        /// </summary>
        static string source => XmlConfig.instance.update.source;
        const string valIndex = "update";
        const string valChecked = "updateLastChecked";
        
        static readonly TimeSpan updateFrequency = TimeSpan.FromMinutes(15);

        static string index { get { 
            if(!Settings.instance.miscellaneous.updateToBetaVersions) { 
                return "stable.txt"; 
            }
            return "beta.txt";
        } }

        public class NewVersion {
            public readonly Version version;
            public readonly DateTime built;
            public readonly string fileName;

            private NewVersion(Version version, DateTime built, string fileName) {
                this.version = version;
                this.built = built;
                this.fileName = fileName;
            }

            public static NewVersion parse(string line) {
                // The line holds tab-separated version, build time and file name. A limit of 4
                // keeps any further tabs in an ignored fourth field, and fewer than three fields
                // give null.
                var fields = line.Split(new [] { '\t' }, 4);
                if(fields.Length < 3) { return null; }
                Version version;
                if(!Version.TryParse(fields[0], out version)) { return null; }
                DateTime dt;
                if(!TryParseDateTime(fields[1], out dt)) { return null; }
                return new NewVersion(version, dt, fields[2]);
            }

            public string updateUrl { get { return source + fileName; } }
        }

        static bool TryParseDateTime(string s, out DateTime ts) {
            // The "u" pattern is yyyy-MM-dd HH:mm:ssZ under the invariant culture; any other form
            // makes the line count as malformed.
            return DateTime.TryParseExact(s, "u", 
                CultureInfo.InvariantCulture, DateTimeStyles.None, out ts);
        }

        /// <summary>
        /// Returns null when there is no newer version, when a throttled check has nothing cached,
        /// or when a silent check fails. A non-silent check rethrows download errors and throws on
        /// a malformed line.
        /// </summary>
        public static async Task<NewVersion> check(bool silent) {
            bool fetchIndex = true;
            var key = Registry.write(eRegKey.HKCU);
            if(silent) {
                var lastChecked = key.GetValue(valChecked);
                if(lastChecked != null
                        && DateTime.FromFileTimeUtc((long)lastChecked) 
                                + updateFrequency > DateTime.UtcNow) {
                    fetchIndex = false;
                }
            }
            NewVersion nv;
            if(fetchIndex) {
                string firstLine;
                string fileIndex = source + index;
                try {
                    using(WebClient wc = new WebClient()) {
                        firstLine = await wc.DownloadStringTaskAsync(fileIndex);
                    }
                } catch(Exception err) {
                    Logger.logWarning(err, "Update check failed");
                    if(silent) { return null; }
                    throw;
                } finally {
                    // Written even when the download fails, so a failing silent check also waits
                    // the full 15 minutes before retrying.
                    key.SetValue(valChecked, 
                        DateTime.UtcNow.ToFileTimeUtc(), 
                        RegistryValueKind.QWord);
                }
                
                nv = NewVersion.parse(firstLine);
                if(nv == null) {
                    var msg = MiscUtils.formatWith(
                        "Malformed update response: {0}", 
                        firstLine.Trim('\r', '\n'));
                    if(silent) { 
                        Logger.Warning(msg); return null; 
                    }
                    throw new ApplicationException(msg);
                }
                key.SetValue(valIndex, firstLine);
            } else {
                string line = key.GetValue(valIndex) as string;
                if(String.IsNullOrWhiteSpace(line)) { return null; }
                nv = NewVersion.parse(line);
                if(nv == null) {
                    Logger.Warning("Malformed update response: {0}",
                        line.Trim('\r', '\n'));
                    return null;
                }
            }

            if(nv == null) { return nv; }
            Version curVer = Assembly.GetExecutingAssembly().GetName().Version;
            if(curVer >= nv.version) { return null; }
            return nv;
        }

        public static String upgradeMessageBox (this NewVersion nv) {
            var result = new StringBuilder(128);

            var ver = nv.version.ToString();
            while(ver.Length > 3 && ver.EndsWith(".0")) {
                ver = ver.Substring(0, ver.Length - 2);
            }
            result.AppendFormat("DallaNo version {0} is now available.", ver);
            result.AppendLine();
            result.AppendFormat("It was built {0}.", nv.built.ToLocalTime());
            result.AppendLine();
            result.AppendLine();
            result.Append("Upgrade now?");

            return result.ToString();
        }
    }
}

/*
 * Builds the list of print profiles from the built-in, updates and user folders plus the current
 * setting. Built-ins come first, in name order. A built-in is replaced by the same-named update
 * file when that update's version is not older than the application, and updates with new names
 * follow. A user profile named like a built-in takes its place as a modified built-in that links
 * to it. Other user profiles come next, and a selected path found in no folder is added as an
 * unknown entry. Entries start unloaded and read their file in ensureLoaded.
 */
using DallaNo.Print;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DallaNo.ViewModels
{
    public class ComboItemVM<tValue>
    {
        public ComboItemVM(string lbl, tValue val)
        {
            label = lbl;
            value = val;
        }

        public readonly string label;
        public readonly tValue value;

        public override string ToString() => label;
    }

    static class Combo
    {
        public static ComboItemVM<tValue> item<tValue>(string lbl, tValue value)
        {
            return new ComboItemVM<tValue>(lbl, value);
        }
    }

    /// <summary>
    /// The path is fixed at construction, while kind and original change when a user file is
    /// matched to a built-in or when ensureLoaded drops an outdated copy.
    /// </summary>
    class ProfileItemVM
    {
        public readonly string path;

        public string displayName { get; private set; }
        public eProfileKind kind { get; private set; }

        // modified built-ins store a reference to the original here
        public ProfileItemVM original { get; private set; }

        /// <summary>
        /// Only a plain built-in may be an original; the call turns this entry into a modified
        /// built-in.
        /// </summary>
        public void setOriginal(ProfileItemVM i)
        {
            if (i.kind != eProfileKind.Builtin)
                throw new ArgumentException();

            kind = eProfileKind.BuiltinModified;
            original = i;
        }

        public override string ToString() => displayName;

        public ProfileItemVM(string path, eProfileKind kind, Profile pf = null)
        {
            this.path = path;
            this.kind = kind;
            // This display name, the file name without its extension, is the key used to match
            // built-ins, updates and user files.
            displayName = SafeFileNames.display(Path.GetFileNameWithoutExtension(path));
            profile = pf;
        }

        public Profile originalOrThis => original != null ? original.profile : profile;

        public Profile profile { get; private set; }

        ///<summary>loads the profile from the file if not loaded yet</summary>
        public void ensureLoaded()
        {
            // load this version
            if (profile == null)
                profile = ProfileExt.load(path);

            // load the original too
            if (original != null)
                original.ensureLoaded();

            // a modified built-in older than its original (version 1.7.2 or newer) is dropped in favour of the original
            if (kind == eProfileKind.BuiltinModified && profile != null && original != null)
            {
                // With the original at 1.8.0 and the copy at 1.7.9, the entry reverts to the
                // original; an original at 1.7.1 keeps the copy whatever its version.
                // Version.Parse throws on a missing or malformed version.
                var ver0 = Version.Parse(original.originalOrThis.m_version);
                var verMod = Version.Parse(profile.m_version);
                if (ver0 >= new Version(1, 7, 2) && verMod < ver0)
                {
                    profile = original.profile;
                    kind = eProfileKind.Builtin;
                    original = null;
                }
            }
        }

        /// <summary>
        /// The entry counts as selected when the saved path equals its own path or, for a modified
        /// built-in, its original's path.
        /// </summary>
        public bool isSelected()
        {
            var sel = Settings.instance.printProfile.path;
            if (MiscUtils.isEqual(sel, path))
                return true;

            if (original != null && MiscUtils.isEqual(sel, original.path))
                return true;

            return false;
        }
    }

    static class ProfilesIO
    {
        private static XmlSerializerEx profileVersionSerializer = new XmlSerializerEx(typeof(ProfileVersionOnly));

        /// <summary>
        /// A missing folder yields nothing instead of failing; only .xml files directly inside the
        /// folder are listed.
        /// </summary>
        private static IEnumerable<ProfileItemVM> inFolderImpl(string path, eProfileKind kind)
        {
            if (!Directory.Exists(path))
                yield break;

            foreach (var file in Directory.EnumerateFiles(path, "*.xml"))
                yield return new ProfileItemVM(file, kind);
        }

        private static IEnumerable<ProfileItemVM> inFolder(string path, eProfileKind kind)
        {
            return inFolderImpl(path, kind).OrderBy(i => i.displayName);
        }

        public static Version readVersion(string path)
        {
            // Only the version field is read; any failure is logged and returned as 0.0, and that
            // value then goes into the application-version comparison in builtinProfiles.
            try { return Version.Parse(((ProfileVersionOnly)profileVersionSerializer.Deserialize(path)).m_version); }
            catch(Exception ex)
            {
                Logger.logError(ex, "Unable to read profile's version from " + path);
                return new Version(0, 0);
            }
        }

        private static IEnumerable<ProfileItemVM> builtinProfiles()
        {
            var builtins = inFolder(ProfileExt.dirBuiltin(), eProfileKind.Builtin).ToArray();
            var updated = inFolder(AppSettings.dirProfileUpdates(false), eProfileKind.Builtin).ToArray();

            // Keys ignore case; if two update files share a display name, the later one in sorted
            // order wins.
            var dictUpdated = new Dictionary<string, ProfileItemVM>(updated.Length, StringComparer.OrdinalIgnoreCase);
            foreach (var i in updated)
                dictUpdated[i.displayName] = i;

            foreach (var b in builtins)
            {
                if (!dictUpdated.TryGetValue(b.displayName, out var u))
                {
                    yield return b;
                    continue;
                }

                // After matched names are removed, the dictionary holds only updates without a
                // built-in counterpart, and the last loop yields those.
                dictUpdated.Remove(b.displayName);

                // With the application at 2.1, an update marked 2.0 is ignored and one marked 2.1
                // replaces the built-in.
                if (readVersion(u.path) < MiscUtils.appVersion())
                {
                    Logger.Info("Ignoring update for the \"{0}\" print profile: the update is too old", u.displayName);
                    yield return b;
                    continue;
                }

                Logger.Info("Using the update for \"{0}\" print profile", u.displayName);
                yield return u;
            }

            // new files
            foreach (var u in updated)
                if (dictUpdated.TryGetValue(u.displayName, out var n))
                    yield return n;
        }

        public static IEnumerable<ProfileItemVM> all()
        {
            var builtins = builtinProfiles().ToArray();
            var user = inFolder(AppSettings.dirUserProfiles(), eProfileKind.User).ToArray();
            // ToDictionary throws if two user files give the same display name ignoring case.
            var dictUser = user.ToDictionary(i => i.displayName, StringComparer.OrdinalIgnoreCase);

            // Holds the paths already yielded, plus each built-in hidden by a user file, so later
            // passes and the unknown check skip them.
            var hsReturned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var i in builtins)
            {
                if (dictUser.TryGetValue(i.displayName, out var u))
                {
                    u.setOriginal(i);
                    yield return u;
                    hsReturned.Add(u.path);
                    hsReturned.Add(i.path);
                }
                else
                {
                    yield return i;
                    hsReturned.Add(i.path);
                }
            }

            foreach (var i in user)
            {
                if (!hsReturned.Contains(i.path))
                    yield return i;

                // returned either way
                hsReturned.Add(i.path);
            }

            // add the unknown profile if needed
            var selected = Settings.instance.printProfile.path;
            // Keeps the current setting in the list even when its file is in none of the folders.
            if (!hsReturned.Contains(selected))
                yield return new ProfileItemVM(selected, eProfileKind.Unknown);
        }

        /// <summary>
        /// Always returns an unmodified built-in, giving the original for a modified entry. It
        /// prefers the entry named B9R-1-Cherry, then takes the first built-in in the sequence, and
        /// returns null when none exists.
        /// </summary>
        public static ProfileItemVM findDefaultBuiltin(this IEnumerable<ProfileItemVM> profiles)
        {
            // look for the default built-in profile first
            foreach (var p in profiles)
                if (MiscUtils.isEqual(p.displayName, "B9R-1-Cherry"))
                {
                    if (p.kind == eProfileKind.Builtin)
                        return p;

                    if (p.kind == eProfileKind.BuiltinModified)
                        return p.original;
                }

            Logger.Warning("The default profile, B9R-1-Cherry, wasn't found. Using some other built-in profile.");

            // if not found then find at least an unmodified built-in profile
            foreach (var p in profiles)
            {
                if (p.kind == eProfileKind.Builtin)
                    return p;

                if (p.kind == eProfileKind.BuiltinModified)
                    return p.original;
            }

            Logger.Error("No built-in profiles found: the application is going to fail with NullReferenceException.");
            return null;
        }
    }
}

/*
 * Removes entries that point into a temporary directory from each Navisworks Manage version's
 * recent-file list in the current user's registry hive. For each version subkey, the numbered
 * entry subkeys are read into memory with all their values and value kinds. They are then sorted
 * and filtered by their Path value. Only when something was removed is every entry subkey deleted
 * and the survivors written back under consecutive names starting at "1". Any exception stops the
 * scan, is reported through the optional log callback and is not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace CustomTabSample
{
    internal static class NavisworksRecentFileCleaner
    {
        private const string NavisworksManageKey = @"Software\Autodesk\Navisworks Manage";

        public static void RemoveTemporaryEntries(string temporaryDirectory, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(temporaryDirectory))
                return;

            // Trailing backslashes are reduced to exactly one so the prefix test matches whole
            // folders: "C:\Temp" and "C:\Temp\" both become "C:\Temp\", which does not match
            // "C:\Temp2\a.nwd".
            string rootPath = temporaryDirectory.TrimEnd('\\') + "\\";
            try
            {
                using (RegistryKey manageKey = Registry.CurrentUser.OpenSubKey(NavisworksManageKey, true))
                {
                    if (manageKey == null)
                        return;

                    foreach (string versionName in manageKey.GetSubKeyNames())
                    {
                        using (RegistryKey versionKey = manageKey.OpenSubKey(versionName, true))
                        using (RegistryKey recentKey = versionKey?.OpenSubKey("Recent File List", true))
                        {
                            if (recentKey == null)
                                continue;

                            var entries = ReadEntries(recentKey);
                            // The prefix test ignores case. An entry without a string Path value
                            // holds an empty string and is therefore kept.
                            int removed = entries.RemoveAll(entry => entry.Path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase));
                            if (removed == 0)
                                continue;

                            // Deleting and rewriting closes the gaps left by removed entries: with
                            // entries 1, 2 and 3 and entry 2 removed, the old 1 and 3 are written
                            // back as 1 and 2.
                            foreach (string childName in recentKey.GetSubKeyNames())
                                recentKey.DeleteSubKeyTree(childName, throwOnMissingSubKey: false);

                            foreach (RecentEntry entry in entries)
                            {
                                // IndexOf finds each entry by reference, and its list position
                                // plus one becomes the new subkey name.
                                using (RegistryKey target = recentKey.CreateSubKey((entries.IndexOf(entry) + 1).ToString()))
                                {
                                    // Each value is restored with its original registry kind as
                                    // well as its data.
                                    foreach (RegistryValue value in entry.Values)
                                        target.SetValue(value.Name, value.Data, value.Kind);
                                }
                            }

                            log?.Invoke($"NavisworksRecentFileCleaner: removed {removed} temporary exporter entries from Navisworks {versionName} recent files.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Changes already written for earlier versions stay in place when a later step
                // fails.
                log?.Invoke("NavisworksRecentFileCleaner: temporary recent-file cleanup skipped: " + ex.Message);
            }
        }

        private static List<RecentEntry> ReadEntries(RegistryKey recentKey)
        {
            // Numeric names sort by value, so "10" follows "9". Names that are not integers get
            // int.MaxValue and sort last, ordered by name.
            return recentKey.GetSubKeyNames()
                .Select(name => ReadEntry(recentKey, name))
                .Where(entry => entry != null)
                .OrderBy(entry => ParsePosition(entry.Name))
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .Cast<RecentEntry>()
                .ToList();
        }

        private static RecentEntry ReadEntry(RegistryKey recentKey, string name)
        {
            using (RegistryKey key = recentKey.OpenSubKey(name))
            {
                if (key == null)
                    return null;

                var values = new List<RegistryValue>();
                foreach (string valueName in key.GetValueNames())
                {
                    object data = key.GetValue(valueName);
                    if (data != null)
                        values.Add(new RegistryValue(valueName, data, key.GetValueKind(valueName)));
                }

                string path = key.GetValue("Path") as string ?? string.Empty;
                return new RecentEntry(name, path, values);
            }
        }

        private static int ParsePosition(string name)
        {
            return int.TryParse(name, out int value) ? value : int.MaxValue;
        }

        private sealed class RecentEntry
        {
            public RecentEntry(string name, string path, List<RegistryValue> values)
            {
                Name = name;
                Path = path;
                Values = values;
            }

            public string Name { get; }
            public string Path { get; }
            public List<RegistryValue> Values { get; }
        }

        private sealed class RegistryValue
        {
            public RegistryValue(string name, object data, RegistryValueKind kind)
            {
                Name = name;
                Data = data;
                Kind = kind;
            }

            public string Name { get; }
            public object Data { get; }
            public RegistryValueKind Kind { get; }
        }
    }
}

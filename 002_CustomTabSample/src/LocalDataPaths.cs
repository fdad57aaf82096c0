/*
 * Defines one folder tree under the user's local application data for settings, UI state, logs and
 * scratch work, and hands out its paths. Every public path property and GetWorkingDirectory runs
 * Initialize before returning. So the first read of any of them creates the base, log and working
 * folders, and copies the settings and UI state files from older locations when the new ones are
 * missing. Working folders are made per category, with the category turned into a folder-safe
 * name. CreateWorkingDirectory adds a fresh unique folder under that on each call.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CustomTabSample
{
    internal static class LocalDataPaths
    {
        /// <summary>
        /// Zero until the first Initialize call, then one for the rest of the process. It is set
        /// before setup runs, so a setup that fails is not tried again.
        /// </summary>
        private static int _initialized;

        private static readonly string BaseDirValue =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TELMEREN Data",
                "Navisworks Toolkit");

        private static readonly string LogsDirValue =
            Path.Combine(BaseDirValue, "Logs");

        private static readonly string WorkingDirValue =
            Path.Combine(BaseDirValue, "Working", "SelectionExport");

        private static readonly string SettingsFileValue =
            Path.Combine(BaseDirValue, "SelectionExporter.settings.json");

        private static readonly string UiStateFileValue =
            Path.Combine(BaseDirValue, "ui-state.json");

        private static readonly string PluginLogFileValue =
            Path.Combine(LogsDirValue, "SelectionExporter.log");

        private static readonly string UiStateLogFileValue =
            Path.Combine(LogsDirValue, "ui-state.log");

        /// <summary>
        /// Temp-folder locations are checked in the order given at the migration call, and the
        /// first one found is copied.
        /// </summary>
        private static readonly string LegacySettingsFile =
            Path.Combine(Path.GetTempPath(), "SelectionExportApp", "config.json");

        private static readonly string OlderLegacySettingsFile =
            Path.Combine(Path.GetTempPath(), "SlicerToolApp", "config.json");

        private static readonly string LegacyUiStateFile =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DWGExporter",
                "ui-state.json");

        /// <summary>
        /// Each path getter calls Initialize first, so creating the folders is attempted before any
        /// caller receives a path.
        /// </summary>
        public static string BaseDir
        {
            get
            {
                Initialize();
                return BaseDirValue;
            }
        }

        public static string LogsDir
        {
            get
            {
                Initialize();
                return LogsDirValue;
            }
        }

        public static string WorkingDir
        {
            get
            {
                Initialize();
                return WorkingDirValue;
            }
        }

        public static string SettingsFile
        {
            get
            {
                Initialize();
                return SettingsFileValue;
            }
        }

        public static string UiStateFile
        {
            get
            {
                Initialize();
                return UiStateFileValue;
            }
        }

        public static string PluginLogFile
        {
            get
            {
                Initialize();
                return PluginLogFileValue;
            }
        }

        public static string UiStateLogFile
        {
            get
            {
                Initialize();
                return UiStateLogFileValue;
            }
        }

        public static string CreateWorkingDirectory(string category)
        {
            // The Guid "N" format gives 32 hex digits with no hyphens, so each call gets its own
            // new folder under the category folder, which GetWorkingDirectory has already created.
            string root = Path.Combine(GetWorkingDirectory(category), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return root;
        }

        public static string GetWorkingDirectory(string category)
        {
            Initialize();
            // The category passes through SanitizeToken, so "Slice Tool-1" becomes the folder
            // "Slice_Tool_1". CreateDirectory does nothing when the folder already exists, so
            // repeated calls return the same existing folder.
            string path = Path.Combine(WorkingDirValue, SanitizeToken(category));
            Directory.CreateDirectory(path);
            return path;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Initialize()
        {
            // Exchange makes only the first caller run setup, even across threads; the method is
            // synchronized, so later callers wait until setup has finished.
            if (Interlocked.Exchange(ref _initialized, 1) == 1)
            {
                return;
            }

            try
            {
                // The folders come first so the migration copies below have somewhere to go. Any
                // exception in this block is swallowed, and the flag stays set.
                Directory.CreateDirectory(BaseDirValue);
                Directory.CreateDirectory(LogsDirValue);
                Directory.CreateDirectory(WorkingDirValue);
                MigrateFirstAvailableFile(SettingsFileValue, LegacySettingsFile, OlderLegacySettingsFile);
                MigrateFirstAvailableFile(UiStateFileValue, LegacyUiStateFile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the first source file that exists to the destination, but only when the
        /// destination does not exist yet, so a file already there is never replaced. A source that
        /// is missing or fails to copy is skipped and the next one is tried; the loop stops after
        /// one success.
        /// </summary>
        private static void MigrateFirstAvailableFile(string destinationPath, params string[] sourcePaths)
        {
            if (File.Exists(destinationPath))
            {
                return;
            }

            foreach (string sourcePath in sourcePaths)
            {
                try
                {
                    if (!File.Exists(sourcePath))
                    {
                        continue;
                    }

                    string? destinationDir = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }

                    File.Copy(sourcePath, destinationPath, overwrite: false);
                    break;
                }
                catch
                {
                    // Try the next legacy location.
                }
            }
        }

        private static string SanitizeToken(string value)
        {
            // A null, empty or all-whitespace category maps to the folder name "Working".
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Working";
            }

            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Every char that is not a letter or digit, including spaces, dots and path
                // separators, becomes an underscore, so the result stays a single folder name.
                if (!char.IsLetterOrDigit(chars[i]))
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }
    }
}

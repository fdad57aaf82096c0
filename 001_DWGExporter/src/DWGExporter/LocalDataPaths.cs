/*
 * Resolves per-user file and folder paths under a fixed folder in LocalApplicationData. On first
 * use it creates those folders and copies any existing files from the Legacy* locations into them.
 * Each public property calls Initialize before returning its precomputed path, so callers never
 * need an explicit setup step. The setup body runs at most once per process. Migration only copies
 * and never overwrites a file already at the destination. Errors during setup are swallowed, so
 * the getters still return paths even when setup failed.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DWGExporter
{
    internal static class LocalDataPaths
    {
        /// <summary>
        /// This is 0 until the first Initialize call and then stays 1 for the life of the process,
        /// even if setup threw, so a failed setup is never retried.
        /// </summary>
        private static int _initialized;

        /// <summary>
        /// Every current path below is built from this base folder.
        /// </summary>
        private static readonly string BaseDirValue = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DaldeLin",
            "Navisworks Toolkit");

        private static readonly string LogsDirValue = Path.Combine(BaseDirValue, "Logs");
        private static readonly string TempDirValue = Path.Combine(BaseDirValue, "Temp");
        private static readonly string ConfigFileValue = Path.Combine(BaseDirValue, "config.json");
        private static readonly string UiStateFileValue = Path.Combine(BaseDirValue, "ui-state.json");
        private static readonly string UiStateLogFileValue = Path.Combine(LogsDirValue, "ui-state.log");
        private static readonly string SelectionExportLogFileValue = Path.Combine(LogsDirValue, "selection-export.log");
        private static readonly string IfcExporterLogFileValue = Path.Combine(LogsDirValue, "IfcExporter.log");
        private static readonly string IfcExporterSettingsFileValue = Path.Combine(BaseDirValue, "IfcExporter.settings.json");

        /// <summary>
        /// The Legacy* paths are only read as copy sources by Initialize and are never returned to
        /// callers.
        /// </summary>
        private static readonly string LegacyTempRoot = Path.Combine(Path.GetTempPath(), "DWGExporter");
        private static readonly string LegacyToolkitRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DaldeLin",
            "DWGExporter");
        private static readonly string LegacyConfigFile = Path.Combine(LegacyTempRoot, "config.json");
        private static readonly string LegacyToolkitConfigFile = Path.Combine(LegacyToolkitRoot, "config.json");
        private static readonly string LegacySelectionExportLogFile = Path.Combine(LegacyTempRoot, "logs", "selection-export.log");
        private static readonly string LegacyToolkitSelectionExportLogFile = Path.Combine(LegacyToolkitRoot, "Logs", "selection-export.log");
        private static readonly string LegacyUiStateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DWGExporter",
            "ui-state.json");
        private static readonly string LegacyToolkitUiStateFile = Path.Combine(LegacyToolkitRoot, "ui-state.json");
        /// <summary>
        /// If GetPathRoot yields null, the fallback drive root "C:\" is used.
        /// </summary>
        private static readonly string LegacyUiStateLogFile = Path.Combine(
            Path.GetPathRoot(Path.GetTempPath()) ?? "C:\\",
            "Temp",
            "DWGExporter_UIState.log");
        private static readonly string LegacyToolkitUiStateLogFile = Path.Combine(LegacyToolkitRoot, "Logs", "ui-state.log");

        private static readonly string LegacyIfcToolkitDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenteRix");
        private static readonly string LegacyIfcExporterLogFile = Path.Combine(LegacyIfcToolkitDir, "IfcExporter.log");
        private static readonly string LegacyToolkitIfcExporterLogFile = Path.Combine(LegacyToolkitRoot, "Logs", "IfcExporter.log");
        private static readonly string LegacyIfcExporterSettingsFile = Path.Combine(LegacyIfcToolkitDir, "IfcExporter.settings.json");
        private static readonly string LegacyToolkitIfcExporterSettingsFile = Path.Combine(LegacyToolkitRoot, "IfcExporter.settings.json");

        /// <summary>
        /// Each getter triggers the one-time setup and then returns its precomputed string, so
        /// reading any path guarantees the folders have been attempted.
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

        public static string TempDir
        {
            get
            {
                Initialize();
                return TempDirValue;
            }
        }

        public static string ConfigFile
        {
            get
            {
                Initialize();
                return ConfigFileValue;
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

        public static string UiStateLogFile
        {
            get
            {
                Initialize();
                return UiStateLogFileValue;
            }
        }

        public static string SelectionExportLogFile
        {
            get
            {
                Initialize();
                return SelectionExportLogFileValue;
            }
        }

        public static string IfcExporterLogFile
        {
            get
            {
                Initialize();
                return IfcExporterLogFileValue;
            }
        }

        public static string IfcExporterSettingsFile
        {
            get
            {
                Initialize();
                return IfcExporterSettingsFileValue;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Initialize()
        {
            // Exchange sets the flag before any work, so only the first caller across threads runs
            // the setup; the method is synchronized, so later callers wait until it has finished.
            if (Interlocked.Exchange(ref _initialized, 1) == 1)
            {
                return;
            }

            // Creating the three folders up front makes Logs and Temp exist even when there is
            // nothing to migrate. Any exception here skips the remaining steps silently.
            try
            {
                Directory.CreateDirectory(BaseDirValue);
                Directory.CreateDirectory(LogsDirValue);
                Directory.CreateDirectory(TempDirValue);

                // Source order sets the priority: the LegacyToolkit copy is tried first and the
                // other path only if the first did not produce the destination file.
                MigrateFirstAvailableFile(ConfigFileValue, LegacyToolkitConfigFile, LegacyConfigFile);
                MigrateFirstAvailableFile(UiStateFileValue, LegacyToolkitUiStateFile, LegacyUiStateFile);
                MigrateFirstAvailableFile(UiStateLogFileValue, LegacyToolkitUiStateLogFile, LegacyUiStateLogFile);
                MigrateFirstAvailableFile(SelectionExportLogFileValue, LegacyToolkitSelectionExportLogFile, LegacySelectionExportLogFile);
                MigrateFirstAvailableFile(IfcExporterLogFileValue, LegacyToolkitIfcExporterLogFile, LegacyIfcExporterLogFile);
                MigrateFirstAvailableFile(IfcExporterSettingsFileValue, LegacyToolkitIfcExporterSettingsFile, LegacyIfcExporterSettingsFile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// For example, the prefix "dwg export" gives a folder named "dwg_export_" followed by 32
        /// hex digits from the Guid. Unlike Initialize, a failure to create the folder here
        /// propagates to the caller.
        /// </summary>
        public static string CreateTempWorkingDirectory(string prefix)
        {
            Initialize();

            var safePrefix = SanitizeToken(prefix);
            var path = Path.Combine(TempDirValue, safePrefix + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Nothing happens when the source is missing or the destination already exists. Because
        /// the copy does not overwrite, a destination that appears between the check and the copy
        /// raises an error, which is then caught.
        /// </summary>
        private static void MigrateFileIfMissing(string sourcePath, string destinationPath)
        {
            try
            {
                if (!File.Exists(sourcePath) || File.Exists(destinationPath))
                {
                    return;
                }

                var destinationDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrWhiteSpace(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                File.Copy(sourcePath, destinationPath, overwrite: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each source is tried in turn, skipping null or blank entries, until one copy leaves the
        /// destination file in place. A source whose copy failed simply moves on to the next.
        /// </summary>
        private static void MigrateFirstAvailableFile(string destinationPath, params string[] sourcePaths)
        {
            if (File.Exists(destinationPath))
            {
                return;
            }

            foreach (var sourcePath in sourcePaths)
            {
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    continue;
                }

                MigrateFileIfMissing(sourcePath, destinationPath);
                if (File.Exists(destinationPath))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Null or blank input becomes "session". Otherwise every character that is not a letter or
        /// digit becomes an underscore, so "a.b/c" yields "a_b_c" and the result is usable as a
        /// folder name. Letters outside ASCII are kept.
        /// </summary>
        private static string SanitizeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "session";
            }

            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]))
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }
    }
}

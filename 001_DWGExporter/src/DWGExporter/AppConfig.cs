using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DWGExporter
{
    public class AppConfig
    {
        public bool EnableDefaultExportPath { get; set; }
        public string DefaultExportPath { get; set; } = string.Empty;
        public bool ExportNwc { get; set; }
        public bool ExportNwd { get; set; }
        public bool ExportIfc { get; set; } = true;
        public bool ExportDwg { get; set; }
        public bool AddPointsToPipe { get; set; }
        public string DwgExportOutputFolder { get; set; } = string.Empty;
        public string DwgExportFileName { get; set; } = string.Empty;
        public bool UseStandardName { get; set; }
        public string StandardName { get; set; } = string.Empty;
        public bool AutoExportAfterSave { get; set; }
        public bool AppendToExistingDwgIfSamePath { get; set; }
        public int DwgOutputPreferencesVersion { get; set; }
        public bool EntitlementEnabled { get; set; } = true;
        public string EntitlementKey { get; set; } = string.Empty;
        public DateTime? LastEntitlementCheckUtc { get; set; }
        public bool? LastEntitlementCheckResult { get; set; }
        public string LastEntitlementCheckMessage { get; set; } = string.Empty;
        public DateTime? LastEntitlementExpiryUtc { get; set; }
        public string EntitlementServerUrl { get; set; } = "https://www.vendor.example/api/entitlement";
        public bool? DwgExporterExportOptionsExpanded { get; set; }
        public bool? DwgExporterSelectionSummaryExpanded { get; set; }
        public bool? DwgExporterSelectedItemsExpanded { get; set; }
        public string AutoCadInstallFolder { get; set; } = @"C:\Program Files\Autodesk\AutoCAD 2025";
    }

    public static class AppConfigManager
    {
        private const string InstallerRegistryPath = @"Software\DaldeLin\Navisworks Toolkit";
        private const string InstallerEntitlementValue = "InstallerEntitlementKey";

        /// <summary>
        /// Falls back to the base directory when the config path has no directory part, so
        /// CreateDirectory always gets a usable path.
        /// </summary>
        private static readonly string ConfigDir = Path.GetDirectoryName(LocalDataPaths.ConfigFile) ?? LocalDataPaths.BaseDir;
        private static readonly string ConfigFile = LocalDataPaths.ConfigFile;
        private static readonly object SyncRoot = new object();

        private static DateTime _lastWriteTimeUtc = DateTime.MinValue;

        /// <summary>
        /// True while the config in memory holds defaults because the file could not be read, so
        /// the exit save does not overwrite the user's file with them.
        /// </summary>
        private static bool _loadFailed;

        public static AppConfig Config { get; private set; } = new AppConfig();

        public static string ConfigPath
        {
            get { return ConfigFile; }
        }

        static AppConfigManager()
        {
            // Loading in the static constructor means the first access to Config already reflects
            // disk, and ProcessExit persists any in-memory changes on shutdown unless the file
            // could not be read and nothing has been saved since.
            Load();
            AppDomain.CurrentDomain.ProcessExit += (_, __) => { if (!_loadFailed) Save(); };
        }

        public static void Load()
        {
            lock (SyncRoot)
            {
                LoadInternal();
            }
        }

        public static void EnsureLatest()
        {
            lock (SyncRoot)
            {
                try
                {
                    if (!File.Exists(ConfigFile))
                    {
                        // The file was deleted after a successful load, so settings revert to
                        // defaults; if it never existed, nothing changes.
                        if (_lastWriteTimeUtc != DateTime.MinValue)
                        {
                            Config = new AppConfig();
                            _lastWriteTimeUtc = DateTime.MinValue;
                        }

                        return;
                    }

                    var currentWriteTimeUtc = File.GetLastWriteTimeUtc(ConfigFile);
                    // Only a newer timestamp triggers a reload; SaveInternal records its own write
                    // time so our own saves are not reloaded.
                    if (currentWriteTimeUtc > _lastWriteTimeUtc)
                    {
                        LoadInternal();
                    }
                }
                catch
                {
                    // Best effort only.
                }
            }
        }

        public static void Save()
        {
            lock (SyncRoot)
            {
                try
                {
                    SaveInternal();
                }
                catch
                {
                    // Best effort only.
                }
            }
        }

        private static void LoadInternal()
        {
            // Captured before reloading so the entitlement cache is reset only when the enabled
            // flag actually changes.
            var previousEnabled = Config.EntitlementEnabled;
            var firstRun = !File.Exists(ConfigFile);
            var loadedFromFile = false;

            try
            {
                if (!firstRun)
                {
                    Config = DeserializeConfig(File.ReadAllText(ConfigFile));
                    _lastWriteTimeUtc = File.GetLastWriteTimeUtc(ConfigFile);
                    loadedFromFile = true;
                }
                else
                {
                    Config = new AppConfig();
                    _lastWriteTimeUtc = DateTime.MinValue;
                    loadedFromFile = true;
                }

                _loadFailed = false;
                var outputPreferencesMigrated = MigrateDwgOutputPreferences(Config);
                var keyImported = TryImportInstallerEntitlementKey(Config);

                // Create the file on first run so users can see and edit settings on disk.
                if (firstRun || keyImported || outputPreferencesMigrated)
                {
                    try { SaveInternal(); } catch { /* best effort */ }
                }
            }
            catch
            {
                Config = new AppConfig();
                _loadFailed = true;
                // A failed read stamps the current time so EnsureLatest does not retry on every
                // call until the file is written again.
                _lastWriteTimeUtc = DateTime.UtcNow;
            }
            finally
            {
                // loadedFromFile stays false only when an exception escaped before assignment; the
                // defaults here match the catch block.
                if (!loadedFromFile)
                {
                    Config = new AppConfig();
                }

                if (Config.EntitlementEnabled != previousEnabled)
                {
                    EntitlementService.ResetCache();
                }
            }
        }

        private static void SaveInternal()
        {
            Directory.CreateDirectory(ConfigDir);
            var json = JsonConvert.SerializeObject(Config, Formatting.Indented);
            File.WriteAllText(ConfigFile, json);
            _lastWriteTimeUtc = File.GetLastWriteTimeUtc(ConfigFile);
            _loadFailed = false;
        }

        private static bool MigrateDwgOutputPreferences(AppConfig config)
        {
            // Version 1 marks the migration as done, so legacy path and name settings are copied
            // at most once per config.
            if (config.DwgOutputPreferencesVersion >= 1)
            {
                return false;
            }

            // Legacy values fill the new fields only when the new fields are blank and the legacy
            // option was switched on.
            if (string.IsNullOrWhiteSpace(config.DwgExportOutputFolder)
                && config.EnableDefaultExportPath
                && !string.IsNullOrWhiteSpace(config.DefaultExportPath))
            {
                config.DwgExportOutputFolder = config.DefaultExportPath.Trim();
            }

            if (string.IsNullOrWhiteSpace(config.DwgExportFileName)
                && config.UseStandardName
                && !string.IsNullOrWhiteSpace(config.StandardName))
            {
                var legacyName = config.StandardName.Trim();
                // Example: a legacy name "Site A/B" becomes "Site A_B.dwg"; a name already ending
                // in ".DWG" keeps its extension.
                foreach (var invalidChar in Path.GetInvalidFileNameChars())
                {
                    legacyName = legacyName.Replace(invalidChar, '_');
                }

                config.DwgExportFileName = legacyName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                    ? legacyName
                    : legacyName + ".dwg";
            }

            // The version is bumped even when nothing was copied, so the caller saves once and
            // never migrates again.
            config.DwgOutputPreferencesVersion = 1;
            return true;
        }

        /// <summary>
        /// Imports the installer-created entitlement key from the HKLM registry when the config
        /// has no key yet. Returns true if the config was modified.
        /// </summary>
        private static bool TryImportInstallerEntitlementKey(AppConfig config)
        {
            // An existing key is never overwritten by the installer value.
            if (!string.IsNullOrWhiteSpace(config.EntitlementKey))
            {
                return false;
            }

            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same key the
                // installer wrote.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var toolkitKey = hklm.OpenSubKey(InstallerRegistryPath, false))
                {
                    var key = toolkitKey?.GetValue(InstallerEntitlementValue) as string ?? string.Empty;
                    key = key.Trim();
                    if (key.Length == 0)
                    {
                        return false;
                    }

                    // Previous check results are cleared so a freshly imported key is treated as
                    // unvalidated rather than inheriting old state.
                    config.EntitlementEnabled = true;
                    config.EntitlementKey = key;
                    config.LastEntitlementCheckUtc = null;
                    config.LastEntitlementCheckResult = null;
                    config.LastEntitlementCheckMessage = "Entitlement key has not been validated yet.";
                    config.LastEntitlementExpiryUtc = null;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static AppConfig DeserializeConfig(string json)
        {
            try
            {
                var root = JObject.Parse(json);
                var config = root.ToObject<AppConfig>() ?? new AppConfig();
                // Entitlement is forced on for every loaded file, whatever the JSON says.
                config.EntitlementEnabled = true;

                // Missing properties are set explicitly to empty or null, so absent keys never
                // keep a non-default value.
                if (!root.TryGetValue("EntitlementKey", StringComparison.OrdinalIgnoreCase, out _))
                {
                    config.EntitlementKey = string.Empty;
                }

                if (!root.TryGetValue("LastEntitlementCheckMessage", StringComparison.OrdinalIgnoreCase, out _))
                {
                    config.LastEntitlementCheckMessage = string.Empty;
                }

                if (!root.TryGetValue("LastEntitlementExpiryUtc", StringComparison.OrdinalIgnoreCase, out _))
                {
                    config.LastEntitlementExpiryUtc = null;
                }

                return config;
            }
            catch
            {
                // If JObject parsing fails, a direct deserialize is tried; if that throws too,
                // LoadInternal falls back to defaults.
                var legacy = JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
                legacy.EntitlementEnabled = true;
                return legacy;
            }
        }
    }
}

/*
 * Defines the persisted IFC exporter settings and a manager that loads them once from a JSON file,
 * caches them and saves them back. Every settings object the manager hands out or stores is a JSON
 * round-trip copy, so callers can edit their copy without touching the cache until they call Save.
 * Both load and save pass through Normalize, which fills blank names and fixes the schema to IFC4
 * and the extension to .ifc.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace DWGExporter
{
    internal sealed class IfcExporterSettings
    {
        public bool EnableDefaultExportPath { get; set; }

        public string DefaultExportPath { get; set; } = string.Empty;

        public bool UseStandardFilename { get; set; } = true;

        public string StandardFilename { get; set; } = "Default";

        public bool OverwriteExistingIfcAfterConfirmation { get; set; } = true;

        public bool RememberWindowPlacement { get; set; } = true;

        public bool ExportProperties { get; set; } = true;

        public bool ExportColors { get; set; } = true;

        public bool ExportTransparency { get; set; } = true;

        public bool PreserveModelCoordinates { get; set; } = true;

        public bool PreserveModelItemHierarchy { get; set; } = true;

        public bool IncludeSourceModelName { get; set; } = true;

        public bool IncludeNavisItemPathAsProperties { get; set; } = true;

        public bool ExportHiddenSelectedGeometry { get; set; } = true;

        public bool ExportGeometryBearingDescendantsAsSeparateObjects { get; set; } = true;

        public bool OpenExportFolderAfterCompletion { get; set; }

        public bool AppendToExistingIfcIfSamePath { get; set; }

        public bool CombineGeometryBySelectedParentItem { get; set; }

        public string IfcSchema { get; set; } = "IFC4";

        public string IfcFileExtension { get; set; } = ".ifc";

        public string ApplicationName { get; set; } = "TELMEREN IFC Exporter";

        public string ApplicationVersion { get; set; } = GetDefaultVersion();

        /// <summary>
        /// Placement values are nullable. Null means nothing was saved, and RestoreWindowPlacement
        /// then leaves that dimension as it is.
        /// </summary>
        public double? ExporterWindowLeft { get; set; }

        public double? ExporterWindowTop { get; set; }

        public double? ExporterWindowWidth { get; set; }

        public double? ExporterWindowHeight { get; set; }

        public double? SettingsWindowLeft { get; set; }

        public double? SettingsWindowTop { get; set; }

        public double? SettingsWindowWidth { get; set; }

        public double? SettingsWindowHeight { get; set; }

        internal static string GetDefaultVersion()
        {
            try
            {
                // A missing Version, or any failure while reading it, gives "1.0".
                return typeof(IfcExporterSettings).Assembly.GetName().Version?.ToString() ?? "1.0";
            }
            catch
            {
                return "1.0";
            }
        }
    }

    internal static class IfcExporterSettingsManager
    {
        private static readonly object SyncRoot = new object();
        private static readonly string SettingsDir = Path.GetDirectoryName(LocalDataPaths.IfcExporterSettingsFile) ?? LocalDataPaths.BaseDir;
        private static readonly string SettingsFile = LocalDataPaths.IfcExporterSettingsFile;
        private static bool _loaded;
        /// <summary>
        /// The cache, replaced only by the first Load or by Save.
        /// </summary>
        private static IfcExporterSettings _settings = new IfcExporterSettings();

        public static string SettingsPath => SettingsFile;

        public static IfcExporterSettings Load()
        {
            lock (SyncRoot)
            {
                // After the first load, calls return copies of the cache and never read the file
                // again, so outside edits to the file are not seen unless Save replaces the cache.
                if (_loaded) return Clone(_settings);
                try
                {
                    if (File.Exists(SettingsFile))
                    {
                        // A file that holds JSON null deserializes to null and is replaced with
                        // defaults. Properties missing from the file keep their initializer
                        // defaults.
                        _settings = Normalize(JsonConvert.DeserializeObject<IfcExporterSettings>(File.ReadAllText(SettingsFile)) ?? new IfcExporterSettings());
                    }
                    else
                    {
                        _settings = Normalize(new IfcExporterSettings());
                    }
                }
                catch
                {
                    // Unreadable or malformed JSON falls back to defaults and still marks the
                    // settings as loaded, so the file is not read again on later calls.
                    _settings = Normalize(new IfcExporterSettings());
                }
                _loaded = true;
                return Clone(_settings);
            }
        }

        public static void Save(IfcExporterSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            lock (SyncRoot)
            {
                // The cache and the file are updated under the same lock, and the cache is marked
                // loaded, so a Load after Save returns the saved values without reading the disk.
                Directory.CreateDirectory(SettingsDir);
                _settings = Normalize(Clone(settings));
                string json = JsonConvert.SerializeObject(_settings, Formatting.Indented);
                File.WriteAllText(SettingsFile, json);
                _loaded = true;
            }
        }

        public static IfcExporterSettings Clone(IfcExporterSettings settings)
        {
            // Round-tripping through JSON gives a deep copy of each serialized property, and a
            // null argument gives a copy of the defaults.
            return JsonConvert.DeserializeObject<IfcExporterSettings>(JsonConvert.SerializeObject(settings ?? new IfcExporterSettings())) ?? new IfcExporterSettings();
        }

        private static IfcExporterSettings Normalize(IfcExporterSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.StandardFilename)) settings.StandardFilename = "Default";
            // Schema and extension are overwritten every time, so any other value from the file or
            // from Save is dropped.
            settings.IfcSchema = "IFC4";
            settings.IfcFileExtension = ".ifc";
            if (string.IsNullOrWhiteSpace(settings.ApplicationName)) settings.ApplicationName = "TELMEREN IFC Exporter";
            if (string.IsNullOrWhiteSpace(settings.ApplicationVersion)) settings.ApplicationVersion = IfcExporterSettings.GetDefaultVersion();
            return settings;
        }
    }
}

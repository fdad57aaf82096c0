using System;
using System.IO;
using Newtonsoft.Json;

namespace CustomTabSample
{
    public class AppConfig
    {
        public string DefaultExportPath { get; set; } = string.Empty;
        public bool EnableDefaultExportPath { get; set; }

        public string DefaultExportName { get; set; } = "NavisExport";
        public bool EnableDefaultExportName { get; set; }

        public bool ExportIfc { get; set; } = false;
        public bool ExportNwc { get; set; } = false;
        public bool ExportNwd { get; set; } = true;

        /// <summary>
        /// These nullable expander fields are not read or written by this class's own logic.
        /// </summary>
        public bool? SectionExporterExportLocationExpanded { get; set; }
        public bool? SectionExporterExportNameExpanded { get; set; }
        public bool? SectionExporterOutputFormatsExpanded { get; set; }
        public bool? SectionExporterExportDataExpanded { get; set; }
    }

    public static class AppConfigManager
    {
        static readonly string ConfigDir = LocalDataPaths.BaseDir;
        static readonly string ConfigFile = LocalDataPaths.SettingsFile;
        public static string ConfigPath => ConfigFile;

        public static AppConfig Config { get; private set; } = new AppConfig();

        /// <summary>
        /// True while Config holds defaults because the file could not be read, so the exit save
        /// does not overwrite the user's settings with them.
        /// </summary>
        static bool _loadFailed;

        /// <summary>
        /// The static constructor loads the file on first use and saves again on process exit, so
        /// unsaved edits to Config still reach disk, unless the file could not be read and nothing
        /// has been saved since.
        /// </summary>
        static AppConfigManager()
        {
            Load();
            AppDomain.CurrentDomain.ProcessExit += (_, __) => { if (!_loadFailed) Save(); };
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(ConfigFile))
                    Config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigFile)) ?? new AppConfig();
                NormalizeOutputSelection();
                _loadFailed = false;
            }
            catch
            {
                Config = new AppConfig();
                NormalizeOutputSelection();
                _loadFailed = true;
            }
        }

        public static void Save()
        {
            try
            {
                NormalizeOutputSelection();
                Directory.CreateDirectory(ConfigDir);
                var json = JsonConvert.SerializeObject(Config, Formatting.Indented);
                File.WriteAllText(ConfigFile, json);
                _loadFailed = false;
            }
            catch
            {
                // swallow – plugin should not crash on I/O issues
            }
        }

        /// <summary>
        /// Rules kept on every load and save: the file name is never blank and at least one output
        /// format is on, with NWD as the fallback.
        /// </summary>
        private static void NormalizeOutputSelection()
        {
            if (string.IsNullOrWhiteSpace(Config.DefaultExportName))
                Config.DefaultExportName = "NavisExport";

            if (!Config.ExportIfc && !Config.ExportNwc && !Config.ExportNwd)
                Config.ExportNwd = true;
        }
    }
}

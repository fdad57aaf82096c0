/*
 * Keeps UI state, mainly whether each expander panel is open, in a JSON file and in one shared
 * static UiState. Load, Save and the expander accessors all take one lock. Load reads the file
 * again only when nothing has been loaded or when the file's last-write time has changed. Save
 * records the write time it produced, so its own writes are not read back. Older files that store
 * one boolean per panel are folded into the keyed dictionary on every load and save.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace DWGExporter
{
    /// <summary>
    /// The serialized shape of the state file. The seven nullable booleans are read only for
    /// migration: NormalizeState copies them into ExpanderStates and then clears them.
    /// </summary>
    internal sealed class UiState
    {
        public bool? SectionExporterExportLocationExpanded { get; set; }

        public bool? SectionExporterExportNameExpanded { get; set; }

        public bool? SectionExporterOutputFormatsExpanded { get; set; }

        public bool? SectionExporterExportDataExpanded { get; set; }

        public bool? DwgExporterExportOptionsExpanded { get; set; }

        public bool? DwgExporterSelectionSummaryExpanded { get; set; }

        public bool? DwgExporterSelectedItemsExpanded { get; set; }

        public Dictionary<string, bool> ExpanderStates { get; set; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class UiStateManager
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Falls back to the base directory when the state file path has no directory part, so Save
        /// always has a folder to create.
        /// </summary>
        private static readonly string StateDir = Path.GetDirectoryName(LocalDataPaths.UiStateFile) ?? LocalDataPaths.BaseDir;
        private static readonly string StateFile = LocalDataPaths.UiStateFile;
        /// <summary>
        /// Together with the write time below, this decides whether Load can skip the disk. A null
        /// time means no file existed when state was last loaded or saved.
        /// </summary>
        private static bool _isLoaded;
        private static DateTime? _loadedFileWriteTimeUtc;

        public static UiState State { get; private set; } = new UiState();

        public static string StateFilePath => StateFile;

        public static void Load()
        {
            lock (SyncRoot)
            {
                DateTime? currentFileWriteTimeUtc = null;
                try
                {
                    if (File.Exists(StateFile))
                    {
                        currentFileWriteTimeUtc = File.GetLastWriteTimeUtc(StateFile);
                    }

                    // Nullable.Equals treats two nulls as equal, so "no file before, no file now"
                    // also counts as unchanged.
                    if (_isLoaded && Nullable.Equals(_loadedFileWriteTimeUtc, currentFileWriteTimeUtc))
                    {
                        return;
                    }

                    if (!currentFileWriteTimeUtc.HasValue)
                    {
                        State = CreateEmptyState();
                        _isLoaded = true;
                        _loadedFileWriteTimeUtc = null;
                        return;
                    }

                    var json = File.ReadAllText(StateFile);
                    // A file that contains only the JSON literal null deserializes to null, so a
                    // new UiState is used in its place.
                    State = NormalizeState(JsonConvert.DeserializeObject<UiState>(json) ?? new UiState());
                    _isLoaded = true;
                    _loadedFileWriteTimeUtc = currentFileWriteTimeUtc;
                }
                catch
                {
                    // The empty state is not marked as loaded, so the next Load rereads the file
                    // rather than keeping the empty state as current.
                    State = CreateEmptyState();
                    _isLoaded = false;
                    _loadedFileWriteTimeUtc = currentFileWriteTimeUtc;
                }
            }
        }

        /// <summary>
        /// Normalizes first, so legacy fields are never written back with values. It then writes
        /// the whole state as indented JSON and stores the resulting write time. Errors are
        /// swallowed, and the in-memory State keeps its values even if the file was not written.
        /// </summary>
        public static void Save()
        {
            lock (SyncRoot)
            {
                try
                {
                    Directory.CreateDirectory(StateDir);
                    State = NormalizeState(State);
                    var json = JsonConvert.SerializeObject(State, Formatting.Indented);
                    File.WriteAllText(StateFile, json);
                    _isLoaded = true;
                    _loadedFileWriteTimeUtc = File.GetLastWriteTimeUtc(StateFile);
                }
                catch
                {
                    // Ignore state persistence errors to avoid blocking UI workflows.
                }
            }
        }

        /// <summary>
        /// Returns defaultValue when the key is absent, without storing that default.
        /// </summary>
        public static bool GetExpanderState(string key, bool defaultValue)
        {
            Load();
            lock (SyncRoot)
            {
                if (State.ExpanderStates != null && State.ExpanderStates.TryGetValue(key, out var isExpanded))
                {
                    return isExpanded;
                }

                return defaultValue;
            }
        }

        /// <summary>
        /// Holds the lock across Load, the change and Save, so no other load can replace State in
        /// between. Load and Save take the same lock again, which Monitor allows. Reloading first
        /// keeps keys that another process changed in the file. Only this key is overwritten.
        /// </summary>
        public static void SetExpanderState(string key, bool isExpanded)
        {
            lock (SyncRoot)
            {
                Load();
                if (State.ExpanderStates == null)
                {
                    State.ExpanderStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                }

                State.ExpanderStates[key] = isExpanded;
                Save();
            }
        }

        private static UiState CreateEmptyState()
        {
            return new UiState
            {
                ExpanderStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Changes and returns the same instance. For example, a file with
        /// DwgExporterExportOptionsExpanded false and no "DwgExporter.ExportOptions" key gains that
        /// key as false. If the key already holds true, true is kept. The legacy fields are then
        /// nulled, so each one migrates only once.
        /// </summary>
        private static UiState NormalizeState(UiState state)
        {
            if (state.ExpanderStates == null)
            {
                state.ExpanderStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }

            MigrateLegacyValue(state.ExpanderStates, "SectionExporter.ExportLocation", state.SectionExporterExportLocationExpanded);
            MigrateLegacyValue(state.ExpanderStates, "SectionExporter.ExportName", state.SectionExporterExportNameExpanded);
            MigrateLegacyValue(state.ExpanderStates, "SectionExporter.OutputFormats", state.SectionExporterOutputFormatsExpanded);
            MigrateLegacyValue(state.ExpanderStates, "SectionExporter.ExportData", state.SectionExporterExportDataExpanded);
            MigrateLegacyValue(state.ExpanderStates, "DwgExporter.ExportOptions", state.DwgExporterExportOptionsExpanded);
            MigrateLegacyValue(state.ExpanderStates, "DwgExporter.SelectionSummary", state.DwgExporterSelectionSummaryExpanded);
            MigrateLegacyValue(state.ExpanderStates, "DwgExporter.SelectedItems", state.DwgExporterSelectedItemsExpanded);

            state.SectionExporterExportLocationExpanded = null;
            state.SectionExporterExportNameExpanded = null;
            state.SectionExporterOutputFormatsExpanded = null;
            state.SectionExporterExportDataExpanded = null;
            state.DwgExporterExportOptionsExpanded = null;
            state.DwgExporterSelectionSummaryExpanded = null;
            state.DwgExporterSelectedItemsExpanded = null;

            return state;
        }

        private static void MigrateLegacyValue(IDictionary<string, bool> expanderStates, string key, bool? legacyValue)
        {
            if (legacyValue.HasValue && !expanderStates.ContainsKey(key))
            {
                expanderStates[key] = legacyValue.Value;
            }
        }
    }
}

/*
 * Saves which collapsible UI sections are open, as a JSON file in the local data folder.
 * UiStateManager keeps one UiState in memory, rereads the file only when its last write time
 * differs from the one last seen, and writes the whole state back on every SetExpanderState. Older
 * per-section nullable flags are moved into the ExpanderStates dictionary under dotted keys and
 * then cleared. One lock guards the state and the fields that track loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CustomTabSample
{
    internal sealed class UiState
    {
        /// <summary>
        /// These older fixed flags are read only as a source: NormalizeState copies each one that
        /// is set into ExpanderStates and then resets it to null.
        /// </summary>
        public bool? SectionExporterExportLocationExpanded { get; set; }
        public bool? SectionExporterExportNameExpanded { get; set; }
        public bool? SectionExporterOutputFormatsExpanded { get; set; }
        public bool? SectionExporterExportDataExpanded { get; set; }
        public bool? DwgExporterExportOptionsExpanded { get; set; }
        public bool? DwgExporterSelectionSummaryExpanded { get; set; }
        public bool? DwgExporterSelectedItemsExpanded { get; set; }
        /// <summary>
        /// Keys are compared without regard to case, so "sectionexporter.exportname" and
        /// "SectionExporter.ExportName" name the same entry.
        /// </summary>
        public Dictionary<string, bool> ExpanderStates { get; set; } =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class UiStateManager
    {
        private static readonly string StateDir = LocalDataPaths.BaseDir;
        private static readonly string StateFile = LocalDataPaths.UiStateFile;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// These two fields let Load skip rereading. The state counts as current only while it is
        /// loaded and the file's last write time equals the one recorded here; null means there was
        /// no file.
        /// </summary>
        private static bool _isLoaded;
        private static DateTime? _loadedFileWriteTimeUtc;

        public static UiState State { get; private set; } = new UiState();

        public static string StateFilePath => StateFile;

        public static void Load()
        {
            lock (SyncRoot)
            {
                DateTime? currentWriteTimeUtc = null;
                try
                {
                    if (File.Exists(StateFile))
                    {
                        currentWriteTimeUtc = File.GetLastWriteTimeUtc(StateFile);
                    }

                    // Nullable Equals is also true when both values are null, so a file that was
                    // missing and is still missing is not handled again.
                    if (_isLoaded && _loadedFileWriteTimeUtc.Equals(currentWriteTimeUtc))
                    {
                        return;
                    }

                    // When there is no file, the state becomes a new empty one that counts as
                    // loaded, so later calls return early until a file appears.
                    if (!currentWriteTimeUtc.HasValue)
                    {
                        State = CreateEmptyState();
                        _isLoaded = true;
                        _loadedFileWriteTimeUtc = null;
                        return;
                    }

                    State = NormalizeState(
                        JsonConvert.DeserializeObject<UiState>(File.ReadAllText(StateFile)) ?? new UiState());
                    _isLoaded = true;
                    _loadedFileWriteTimeUtc = currentWriteTimeUtc;
                }
                catch
                {
                    // Unreadable files give empty state, not marked as loaded, so the next Load
                    // rereads the file rather than keeping the empty state as current.
                    State = CreateEmptyState();
                    _isLoaded = false;
                    _loadedFileWriteTimeUtc = currentWriteTimeUtc;
                }
            }
        }

        public static void Save()
        {
            lock (SyncRoot)
            {
                try
                {
                    Directory.CreateDirectory(StateDir);
                    State = NormalizeState(State);
                    string json = JsonConvert.SerializeObject(State, Formatting.Indented);
                    File.WriteAllText(StateFile, json);
                    _isLoaded = true;
                    // The write time of the file just written is recorded, so the next Load sees
                    // no change and keeps the in-memory state instead of rereading the file. Any
                    // I/O failure is swallowed, and the in-memory state stays as it was.
                    _loadedFileWriteTimeUtc = File.GetLastWriteTimeUtc(StateFile);
                }
                catch
                {
                }
            }
        }

        public static bool GetExpanderState(string key, bool defaultValue)
        {
            // Calling Load first picks up a file changed since the last read. If the dictionary is
            // null or the key is missing, defaultValue is returned.
            Load();
            lock (SyncRoot)
            {
                return State.ExpanderStates != null
                       && State.ExpanderStates.TryGetValue(key, out bool storedValue)
                    ? storedValue
                    : defaultValue;
            }
        }

        public static void SetExpanderState(string key, bool isExpanded)
        {
            // The lock covers load, change and save, so no other thread can replace State between
            // them. C# locks are reentrant, so the nested locks inside Load and Save do not block.
            lock (SyncRoot)
            {
                // Reloading first brings in the stored file before the one key is set, so other
                // keys written to the file since the last read are kept.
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

        private static UiState NormalizeState(UiState state)
        {
            if (state.ExpanderStates == null)
            {
                state.ExpanderStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }

            MigrateLegacyValue(
                state.ExpanderStates,
                "SectionExporter.ExportLocation",
                state.SectionExporterExportLocationExpanded);
            MigrateLegacyValue(
                state.ExpanderStates,
                "SectionExporter.ExportName",
                state.SectionExporterExportNameExpanded);
            MigrateLegacyValue(
                state.ExpanderStates,
                "SectionExporter.OutputFormats",
                state.SectionExporterOutputFormatsExpanded);
            MigrateLegacyValue(
                state.ExpanderStates,
                "SectionExporter.ExportData",
                state.SectionExporterExportDataExpanded);
            MigrateLegacyValue(
                state.ExpanderStates,
                "DwgExporter.ExportOptions",
                state.DwgExporterExportOptionsExpanded);
            MigrateLegacyValue(
                state.ExpanderStates,
                "DwgExporter.SelectionSummary",
                state.DwgExporterSelectionSummaryExpanded);
            MigrateLegacyValue(
                state.ExpanderStates,
                "DwgExporter.SelectedItems",
                state.DwgExporterSelectedItemsExpanded);

            state.SectionExporterExportLocationExpanded = null;
            state.SectionExporterExportNameExpanded = null;
            state.SectionExporterOutputFormatsExpanded = null;
            state.SectionExporterExportDataExpanded = null;
            state.DwgExporterExportOptionsExpanded = null;
            state.DwgExporterSelectionSummaryExpanded = null;
            state.DwgExporterSelectedItemsExpanded = null;
            return state;
        }

        private static void MigrateLegacyValue(
            IDictionary<string, bool> expanderStates,
            string key,
            bool? legacyValue)
        {
            // A legacy value is used only when it is set and the dictionary has no entry for that
            // key, so an existing entry wins. For example, a legacy false with no
            // "SectionExporter.ExportName" entry adds that key as false, while an existing true
            // entry stays true.
            if (legacyValue.HasValue && !expanderStates.ContainsKey(key))
            {
                expanderStates[key] = legacyValue.Value;
            }
        }
    }
}

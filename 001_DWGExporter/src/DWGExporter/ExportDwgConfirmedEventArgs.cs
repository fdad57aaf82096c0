/*
 * Carries the choices made when a DWG export is confirmed as a read-only event payload: the
 * selected items, a custom name, selection statistics, the target path and two flags. Every value
 * is set once, through the constructor.
 */
using System;
using System.Collections.Generic;

namespace DWGExporter
{
    public class ExportDwgConfirmedEventArgs : EventArgs
    {
        public IReadOnlyList<SelectedItem> Items { get; }

        public string CustomName { get; }

        public SelectionCaptureStats SelectionStats { get; }

        public string SavePath { get; }

        public bool AutoTriggered { get; }

        public bool AppendToExisting { get; }

        public ExportDwgConfirmedEventArgs(IReadOnlyList<SelectedItem> items, string customName, SelectionCaptureStats selectionStats, string savePath, bool autoTriggered, bool appendToExisting = false)
        {
            Items = items;
            CustomName = customName;
            SelectionStats = selectionStats;
            SavePath = savePath;
            AutoTriggered = autoTriggered;
            // appendToExisting is optional and is false when a caller leaves it out.
            AppendToExisting = appendToExisting;
        }
    }
}

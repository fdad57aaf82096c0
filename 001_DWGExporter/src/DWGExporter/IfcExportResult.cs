/*
 * Mutable summary of one IFC export. It records counts of selected items, geometry objects,
 * fragments, triangles and property sets, whether an existing file was appended to, and the
 * duration, along with output, log, schema and unit strings that default to empty.
 */
using System;

namespace DWGExporter
{
    internal sealed class IfcExportResult
    {
        public int SelectedItemCount { get; set; }

        public int GeometryObjectCount { get; set; }

        public int FragmentCount { get; set; }

        public int TriangleCount { get; set; }

        public int PropertySetCount { get; set; }

        public bool AppendedToExistingFile { get; set; }

        public TimeSpan Duration { get; set; }

        public string OutputPath { get; set; } = string.Empty;

        public string LogPath { get; set; } = string.Empty;

        public string Schema { get; set; } = string.Empty;

        public string Units { get; set; } = string.Empty;
    }
}

/*
 * Event data carrying the confirmed selection and output path; null arguments become an empty list
 * or an empty string, so handlers never see null.
 */
using System;
using System.Collections.Generic;

namespace DWGExporter
{
    internal sealed class IfcExportConfirmedEventArgs : EventArgs
    {
        public IfcExportConfirmedEventArgs(IReadOnlyList<IfcSelectionItem> items, string outputPath)
        {
            Items = items ?? Array.Empty<IfcSelectionItem>();
            OutputPath = outputPath ?? string.Empty;
        }

        public IReadOnlyList<IfcSelectionItem> Items { get; }

        public string OutputPath { get; }
    }
}

using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace DWGExporter
{
    /// <summary>
    /// One path instance of a model item on the DWG export list. Instances that share a
    /// LogicalSelectionKey are exported together as one mesh; SelectionKey tells each instance
    /// apart. The GUID and hash code are read from the item when the entry is made.
    /// </summary>
    public sealed class SelectedItem
    {
        /// <summary>
        /// The root item, ordinal, display name, name tokens, the reserved argument and the fragment
        /// signature are accepted as the export window passes them, and not kept: nothing reads
        /// them.
        /// </summary>
        public SelectedItem(
            ModelItem rootItem,
            ModelItem item,
            InwOaPath3 instancePath,
            int pathOrdinal,
            Point3D center,
            string rootFullItemPath,
            string fullItemPath,
            string displayName,
            IReadOnlyList<string> nameTokens,
            object? reserved,
            string selectionKey,
            string logicalSelectionKey,
            string pathIdentity,
            string fragmentSignature,
            int capturedFragmentCount)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));
            InstancePath = instancePath;
            Center = center;
            RootFullItemPath = rootFullItemPath ?? string.Empty;
            FullItemPath = fullItemPath ?? string.Empty;
            SelectionKey = selectionKey ?? string.Empty;
            LogicalSelectionKey = logicalSelectionKey ?? string.Empty;
            PathIdentity = pathIdentity ?? string.Empty;
            CapturedFragmentCount = capturedFragmentCount;
            InstanceGuid = item.InstanceGuid;
            InstanceHashCode = item.InstanceHashCode;
        }

        public ModelItem Item { get; }

        /// <summary>
        /// The COM path of this instance, whose fragments make its geometry.
        /// </summary>
        public InwOaPath3 InstancePath { get; }

        /// <summary>
        /// Centre of the item's bounding box, used to pick the fragments nearest the selection.
        /// </summary>
        public Point3D Center { get; }

        public string RootFullItemPath { get; }
        public string FullItemPath { get; }

        /// <summary>
        /// Unique per path instance; the export window uses it to skip duplicates.
        /// </summary>
        public string SelectionKey { get; }

        /// <summary>
        /// Shared by the instances of one picked item under one root; blank means group by
        /// SelectionKey instead.
        /// </summary>
        public string LogicalSelectionKey { get; }

        public string PathIdentity { get; }

        /// <summary>
        /// Fragments the path had when it was captured.
        /// </summary>
        public int CapturedFragmentCount { get; }

        public Guid InstanceGuid { get; }
        public int InstanceHashCode { get; }
    }
}

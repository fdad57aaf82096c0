/*
 * Immutable description of one selected root model item for IFC export, with its identity, full
 * path, display and source model names, its COM path contexts and a selection key.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;

namespace DWGExporter
{
    internal sealed class IfcSelectionItem
    {
        public IfcSelectionItem(
            ModelItem rootItem,
            string rootIdentity,
            string rootFullPath,
            string displayName,
            string sourceModelName,
            IReadOnlyList<IfcPathContext> rootPaths,
            string selectionKey)
        {
            // The root item is required, and a null one throws ArgumentNullException. Every other
            // null argument is replaced by an empty string or an empty list, so the read-only
            // properties are never null.
            RootItem = rootItem ?? throw new ArgumentNullException(nameof(rootItem));
            RootIdentity = rootIdentity ?? string.Empty;
            RootFullPath = rootFullPath ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            SourceModelName = sourceModelName ?? string.Empty;
            RootPaths = rootPaths ?? Array.Empty<IfcPathContext>();
            SelectionKey = selectionKey ?? string.Empty;
        }

        public ModelItem RootItem { get; }

        public string RootIdentity { get; }

        public string RootFullPath { get; }

        public string DisplayName { get; }

        public string SourceModelName { get; }

        public IReadOnlyList<IfcPathContext> RootPaths { get; }

        public string SelectionKey { get; }
    }
}

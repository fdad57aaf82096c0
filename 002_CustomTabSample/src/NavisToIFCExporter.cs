/*
 * Builds IFC4 files from tessellated Navisworks items through a streaming session that owns an
 * xbim store backed by a temporary database file. On creation a session opens a transaction and a
 * project. Each Append adds one proxy element with a triangulated face set and optional colour and
 * properties, placed under spatial zones rebuilt from the item's slash-separated tree path.
 * Transactions are committed every 100 items, Complete commits the rest and saves the IFC, and
 * Dispose releases the store and deletes its database. Append or Complete after Complete or
 * Dispose throws, and ExportAndTrimIFCWithProperties runs the whole sequence over a list.
 */
using Autodesk.Navisworks.Api;
using CustomTabSample;
using g4;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Xbim.Common;
using Xbim.Common.Exceptions;
using Xbim.Common.Step21;
using Xbim.Ifc;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;
using Xbim.IO;

namespace CustomTabSample
{
public class NavisToIFCExporter
{
        public sealed class StreamingIfcExportSession : IDisposable
        {
            private readonly IfcStore _model;
            /// <summary>
            /// At every 100th appended item the open transaction is committed and a new one is
            /// begun, so no single transaction grows with the whole export.
            /// </summary>
            private const int ItemsPerTransaction = 100;
            private ITransaction _transaction;
            private readonly IfcProject _project;
            private readonly IfcGeometricRepresentationContext _geomContext;
            /// <summary>
            /// Maps a slash-joined tree-path prefix to its IFC node. The empty key maps to the
            /// project, so items with no parent levels attach to it.
            /// </summary>
            private readonly Dictionary<string, IfcObjectDefinition> _hierarchyMap;
            private readonly ExportOptions _options;
            private readonly string _ifcPath;
            private readonly string _databasePath;
            private bool _completed;
            private bool _disposed;

            public int AppendedItemCount { get; private set; }

            internal StreamingIfcExportSession(string ifcPath, ExportOptions options)
            {
                _ifcPath = ifcPath ?? throw new ArgumentNullException(nameof(ifcPath));
                _options = options ?? throw new ArgumentNullException(nameof(options));
                // This creates the output folder up front so that the later SaveAs does not fail
                // on a missing directory. The full path gives a bare file name its working-directory
                // folder, not an empty one.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_ifcPath)));

                string tempDir = LocalDataPaths.GetWorkingDirectory("IfcDatabase");
                // Each session gets its own uniquely named database file and so does not share a
                // store with other checkpoints.
                _databasePath = Path.Combine(tempDir, $"SelectionExport_{Guid.NewGuid():N}.xbim");

                var credentials = new Xbim.IO.XbimEditorCredentials
                {
                    ApplicationDevelopersName = "YourName",
                    ApplicationFullName = "IFC Exporter",
                    ApplicationIdentifier = "IFCApp",
                    ApplicationVersion = "1.0",
                    EditorsFamilyName = "Last",
                    EditorsGivenName = "First",
                    EditorsOrganisationName = "MyCompany"
                };

                _model = IfcStore.Create(_databasePath, credentials, XbimSchemaVersion.Ifc4);
                // The transaction is opened before any entity is created, so every New below runs
                // inside it.
                _transaction = _model.BeginTransaction("Create IFC");

                _project = _model.Instances.New<IfcProject>();
                _project.GlobalId = IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                _project.Name = Path.GetFileName(_ifcPath);
                // Initialize sets up the project units and any default representation context that
                // the lookup below picks up.
                _project.Initialize(Xbim.Common.ProjectUnits.SIUnitsUK);

                _hierarchyMap = new Dictionary<string, IfcObjectDefinition> { { "", _project } };
                // This can be null when no geometric context exists; Append then leaves
                // ContextOfItems unset.
                _geomContext = _model.Instances.OfType<IfcGeometricRepresentationContext>().FirstOrDefault();
            }

            public void Append(SubmeshWithProperties sub)
            {
                ThrowIfClosed();
                if (sub?.Mesh == null || sub.Mesh.TriangleCount == 0)
                    return;

                // Example: the tree path Site/Level 1/Wall A gives the item name Wall A and the
                // zones Site and Site/Level 1. When there are no parts at all, the name is Item
                // and the parent is the project.
                string[] parts = SplitTreePath(sub.TreePath);
                string itemName = parts.LastOrDefault() ?? "Item";
                string parentKey = EnsureHierarchy(parts);
                IfcObjectDefinition parentDefinition = _hierarchyMap.TryGetValue(parentKey, out var parent)
                    ? parent
                    : _project;

                // Each item becomes a proxy element with a fresh GlobalId, aggregated under its
                // deepest zone or under the project.
                var element = _model.Instances.New<IfcBuildingElementProxy>();
                element.GlobalId = IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                element.Name = itemName;

                var relationship = _model.Instances.New<IfcRelAggregates>();
                relationship.GlobalId = IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                relationship.RelatingObject = parentDefinition;
                relationship.RelatedObjects.Add(element);

                var faceSet = IFCTriangulationBuilder.BuildIfcTriangulatedFaceSet(
                    _model,
                    sub.Mesh,
                    _ => { });

                if (_options.ExportColors || _options.ExportTransparency)
                {
                    // Transparency is inverted into alpha, so a transparency of 0.25 gives alpha
                    // 0.75. With colours off and transparency on, the colour is white and only the
                    // alpha carries the item's value.
                    float alpha = _options.ExportTransparency ? 1f - sub.Transparency : 1f;
                    float red = _options.ExportColors ? sub.ColorR : 1f;
                    float green = _options.ExportColors ? sub.ColorG : 1f;
                    float blue = _options.ExportColors ? sub.ColorB : 1f;
                    IFCTriangulationBuilder.AttachColorToFaceSet(
                        _model,
                        faceSet,
                        red,
                        green,
                        blue,
                        alpha,
                        _ => { });
                }

                var shape = _model.Instances.New<IfcShapeRepresentation>();
                if (_geomContext != null) shape.ContextOfItems = _geomContext;
                shape.RepresentationIdentifier = "Body";
                shape.RepresentationType = "Tessellation";
                shape.Items.Add(faceSet);

                var definitionShape = _model.Instances.New<IfcProductDefinitionShape>();
                definitionShape.Representations.Add(shape);
                element.Representation = definitionShape;

                if (_options.ExportProperties)
                {
                    // A null property map is replaced by an empty one, so the attacher always
                    // receives a map.
                    var propertyMap = sub.NavisProperties
                        ?? new Dictionary<string, Dictionary<string, string>>();
                    IFCPropertyAttacher.AttachProperties(_model, element, propertyMap);
                }

                AppendedItemCount++;
                // Checkpoint commits fall on item counts 100, 200 and so on; Complete commits
                // whatever remains.
                if (AppendedItemCount % ItemsPerTransaction == 0)
                    CommitCheckpoint();
            }

            public void Complete()
            {
                ThrowIfClosed();
                // Committing first puts the items added since the last checkpoint into the store
                // before it is saved.
                CommitCurrentTransaction();
                _model.SaveAs(_ifcPath);
                // Only a successful save marks the session complete; if SaveAs throws, the session
                // stays open for Dispose.
                _completed = true;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                _disposed = true;
                // A transaction still open here belongs to an export that never completed; it is
                // disposed before the store.
                _transaction?.Dispose();
                _transaction = null;
                _model.Dispose();

                // The backing database is removed only after the store is disposed, and a failed
                // delete is ignored.
                try
                {
                    if (File.Exists(_databasePath))
                        File.Delete(_databasePath);
                }
                catch
                {
                    // The store is disposed before deleting its backing database.
                }
            }

            private string EnsureHierarchy(string[] parts)
            {
                string parentKey = "";
                // Every part except the last is a level, and the last is the item itself. Keys
                // build up as prefixes, for example Site and then Site/Level 1.
                for (int index = 0; index < parts.Length - 1; index++)
                {
                    string nodeKey = string.IsNullOrEmpty(parentKey)
                        ? parts[index]
                        : parentKey + "/" + parts[index];

                    // Zones are created once per prefix within a session and reused by later items
                    // with the same path. Each new session starts with only the project.
                    if (!_hierarchyMap.ContainsKey(nodeKey))
                    {
                        var zone = _model.Instances.New<Xbim.Ifc4.ProductExtension.IfcSpatialZone>();
                        zone.GlobalId = IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                        zone.Name = parts[index];
                        zone.PredefinedType = Xbim.Ifc4.Interfaces.IfcSpatialZoneTypeEnum.USERDEFINED;

                        var relationship = _model.Instances.New<IfcRelAggregates>();
                        relationship.GlobalId = IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                        relationship.RelatingObject = _hierarchyMap[parentKey];
                        relationship.RelatedObjects.Add(zone);

                        _hierarchyMap[nodeKey] = zone;
                    }

                    parentKey = nodeKey;
                }

                return parentKey;
            }

            private static string[] SplitTreePath(string treePath)
            {
                // Splits only on slashes with non-whitespace on both sides, so A / B stays one
                // part while A/B splits. Trailing slashes are trimmed and blank parts are dropped.
                return System.Text.RegularExpressions.Regex
                    .Split(treePath?.TrimEnd('/') ?? "", @"(?<=\S)/(?=\S)")
                    .Where(part => !string.IsNullOrWhiteSpace(part))
                    .ToArray();
            }

            private void ThrowIfClosed()
            {
                if (_disposed || _completed)
                    throw new InvalidOperationException("The IFC export session has already been completed or disposed.");
            }

            private void CommitCheckpoint()
            {
                CommitCurrentTransaction();
                _transaction = _model.BeginTransaction("Create IFC checkpoint");
            }

            private void CommitCurrentTransaction()
            {
                // This is null once Complete has committed, which makes a second commit do
                // nothing.
                if (_transaction == null)
                    return;

                _transaction.Commit();
                _transaction.Dispose();
                _transaction = null;
            }
        }

    /// <summary>
    /// Each call returns a new, independent session that the caller owns and must dispose.
    /// </summary>
    public StreamingIfcExportSession BeginStreamingExport(string ifcPath, ExportOptions options)
        {
            return new StreamingIfcExportSession(ifcPath, options);
        }

    public void ExportAndTrimIFCWithProperties(
        List<SubmeshWithProperties> submeshes,
        Vector3d boxMin,
        Vector3d boxMax,
        double rxDeg,
        double ryDeg,
        double rzDeg,
        string ifcPath,
        ExportOptions options)
    {
        // A null or empty list returns without creating any file.
        if (submeshes == null || submeshes.Count == 0)
            return;

        // The using block disposes the session and deletes its database even when Append or
        // Complete throws.
        using (StreamingIfcExportSession session = BeginStreamingExport(ifcPath, options))
        {
            foreach (SubmeshWithProperties submesh in submeshes)
                session.Append(submesh);

            session.Complete();
        }
    }

    }
}

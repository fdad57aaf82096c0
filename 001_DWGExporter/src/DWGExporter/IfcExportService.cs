/*
 * Exports the current Navisworks selection to an IFC4 file with xBIM, as a new file or appended to
 * an existing one. Geometry is gathered first, with view clipping switched off. For each selected
 * root, every geometry-bearing descendant's COM occurrence paths are matched to the captured root
 * paths and its fragments are filtered by world bounds. Each accepted fragment becomes a
 * millimetre mesh with a resolved color and transparency. The payloads are then written in one
 * xBIM transaction as building element proxies carrying triangulated face sets, styles, a material
 * and property sets, scaled into the project's length unit. The file is saved, reopened read-only
 * and summarised in the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using g4;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.BuildingControlsDomain;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.Ifc4.UtilityResource;
using Xbim.Ifc4.PropertyResource;

namespace DWGExporter
{
    /// <summary>
    /// Each instance works on its own copy of the settings and keeps the unit context from
    /// construction. Export resets the failure counters and instance statistics when it starts, but
    /// the export origin field carries over from one call to the next.
    /// </summary>
    internal sealed class IfcExportService
    {
        private const string SupportedSchema = "IFC4";

        private readonly IfcExporterSettings _settings;
        /// <summary>
        /// Incremented by TrackGeometryExtractionFailure during collection. When no payload
        /// survives, Export reads these two counters to pick its error message, and access-denied
        /// failures take priority.
        /// </summary>
        private int _geometryAccessDeniedCount;
        private int _geometryExtractionFailureCount;
        private readonly NavisPropertiesDumper _propertyDumper = new NavisPropertiesDumper();
        /// <summary>
        /// Set once when the service is constructed. DocumentUnitToMillimeters drives vertex
        /// scaling and the bounds tolerance, and DisplayUnit decides the IFC project length unit.
        /// </summary>
        private readonly NavisLinearUnitContext _linearUnits = UnitUtils.GetCurrentLinearUnitContext();
        /// <summary>
        /// Replaced at the start of each Export. The collection helpers increment its counters, and
        /// Export logs them as the instance-resolution summary.
        /// </summary>
        private IfcInstanceResolutionStats _instanceStats = new IfcInstanceResolutionStats();
        /// <summary>
        /// Empty until the first vertex is processed with PreserveModelCoordinates off. That
        /// vertex's millimetre position then becomes the origin subtracted from every later vertex.
        /// Export does not clear it, so later exports through the same instance reuse that origin.
        /// </summary>
        private double[] _exportOriginMm = Array.Empty<double>();

        public IfcExportService(IfcExporterSettings settings)
        {
            // Works on a copy produced by the settings manager. A null argument gives default
            // settings.
            _settings = IfcExporterSettingsManager.Clone(settings ?? new IfcExporterSettings());
        }

        /// <summary>
        /// Runs the whole export and returns counts and paths for the caller. Collection happens
        /// before any existing file is deleted or opened, so a selection without usable geometry
        /// throws and leaves an existing file untouched. The IFC is then built in one transaction,
        /// saved and reopened for validation. progress may be null. The geometry counts in the
        /// result come from collection, not from the written file.
        /// </summary>
        public IfcExportResult Export(IReadOnlyList<IfcSelectionItem> selections, string ifcPath, IProgressReporter? progress)
        {
            // An empty selection is rejected before anything is logged or created. So is a path
            // without a directory part: for a bare name such as out.ifc, GetDirectoryName returns
            // an empty string.
            if (selections == null || selections.Count == 0)
            {
                throw new InvalidOperationException("Select at least one model item before exporting to IFC.");
            }

            var outputDirectory = Path.GetDirectoryName(ifcPath) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                throw new InvalidOperationException("Choose a valid IFC output location.");
            }

            // Creates the output folder if it is missing. The counters and statistics are reset
            // here because the service keeps them in fields between calls.
            Directory.CreateDirectory(outputDirectory);
            _geometryAccessDeniedCount = 0;
            _geometryExtractionFailureCount = 0;
            _instanceStats = new IfcInstanceResolutionStats
            {
                SelectedRoots = selections.Count
            };
            // The log is disposed when Export returns or throws, and its path is returned in the
            // result.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            using var logger = new IfcExporterLog();
            logger.Info($"Export start. Output='{ifcPath}'");
            logger.Info($"Navisworks version='{(global::Autodesk.Navisworks.Api.Application.Version)}'");
            logger.Info($"Selected roots={selections.Count}");
            logger.Info("Selected item names: " + string.Join(" | ", selections.Select(s => s.DisplayName)));
            // Logs every captured root path of every selection. A selection without root paths
            // gets a single warning line with placeholder values; later,
            // ResolveCandidatePathContexts applies its no-root-path rule to it.
            foreach (var selection in selections)
            {
                if (selection.RootPaths.Count == 0)
                {
                    logger.Warn($"SELECTED INSTANCE Name='{selection.DisplayName}' RootIdentity='{selection.RootIdentity}' SelectionKey='{selection.SelectionKey}' PathIdentity='(unavailable)' PathOrdinal=0 FragmentSignature='(unavailable)' FragmentCount=0 SourceModel='{selection.SourceModelName}'");
                    continue;
                }

                foreach (var root in selection.RootPaths)
                {
                    logger.Info(
                        $"SELECTED INSTANCE Name='{selection.DisplayName}' RootIdentity='{selection.RootIdentity}' SelectionKey='{selection.SelectionKey}' PathIdentity='{DescribePath(root)}' " +
                        $"PathOrdinal={root.PathOrdinal} FragmentSignature='{root.FragmentSignature}' " +
                        $"FragmentCount={root.FragmentCount} SourceModel='{selection.SourceModelName}'");
                }
            }
            logger.Info(
                $"Units: document='{_linearUnits.DocumentUnitDisplayName}' (api='{_linearUnits.DocumentUnit}'), " +
                $"display='{_linearUnits.DisplayLabel}' (displayBase='{_linearUnits.DisplayUnitDisplayName}', format='{_linearUnits.DisplayFormat}'), " +
                $"documentToMillimetersFactor={_linearUnits.DocumentUnitToMillimeters.ToString("G17", CultureInfo.InvariantCulture)}");
            logger.Info($"Schema={SupportedSchema}; extension={_settings.IfcFileExtension}");

            // Appending needs both the setting and a file that already exists at this exact path.
            // Otherwise any old file is deleted before writing.
            var appendToExisting = _settings.AppendToExistingIfcIfSamePath && File.Exists(ifcPath);
            logger.Info($"AppendToExisting={appendToExisting}");
            progress?.UpdateProgress("Validating selection...", 0, 100, $"Preparing {selections.Count:n0} selected item(s).");

            var payloads = new List<IfcProductPayload>();
            var selectedItemCount = 0;
            var geometryObjectCount = 0;
            var fragmentCount = 0;
            var triangleCount = 0;

            // Clipping is cleared only while geometry is collected. The scope returned by
            // SuspendActiveViewClipping writes the saved planes back when this block ends, even if
            // collection throws. A null scope, returned when there was nothing to clear or
            // clearing failed, is accepted by using.
            using (SuspendActiveViewClipping(logger))
            {
                foreach (var selection in selections)
                {
                    selectedItemCount++;
                    progress?.UpdateProgress("Traversing model items...", selectedItemCount, selections.Count, $"Reading {selection.DisplayName} ({selectedItemCount:n0}/{selections.Count:n0})...");
                    var collectedPayloads = CollectPayloadsForSelection(selection, logger);
                    payloads.AddRange(collectedPayloads);
                    // The geometry object count equals the payload count, while fragments and
                    // triangles are summed over every mesh of every payload. For example, two
                    // payloads with 3 and 1 fragments give fragments=4.
                    geometryObjectCount += collectedPayloads.Count;
                    fragmentCount += collectedPayloads.Sum(p => p.MeshFragments.Count);
                    triangleCount += collectedPayloads.Sum(p => p.MeshFragments.Sum(f => f.Mesh.TriangleCount));
                }
            }

            _instanceStats.PayloadsCreated = payloads.Count;
            logger.Info(
                $"INSTANCE RESOLUTION SUMMARY SelectedRoots={_instanceStats.SelectedRoots}; " +
                $"GeometryBearingDescendants={_instanceStats.GeometryBearingDescendants}; " +
                $"AcceptedInstancePaths={_instanceStats.AcceptedInstancePaths}; " +
                $"RejectedAlternateInstancePaths={_instanceStats.RejectedAlternateInstancePaths}; " +
                $"PayloadsCreated={_instanceStats.PayloadsCreated}");

            // With nothing to write, the message is chosen from the failure counters: any
            // access-denied failure first, then any other extraction failure, then the plain
            // no-geometry case. No file has been touched at this point.
            if (payloads.Count == 0)
            {
                if (_geometryAccessDeniedCount > 0)
                {
                    throw new InvalidOperationException("Unable to read geometry from the current selection. Navisworks reported 'Access is denied' while extracting IFC geometry.");
                }

                if (_geometryExtractionFailureCount > 0)
                {
                    throw new InvalidOperationException("Unable to extract geometry from the current selection. See the IFC exporter log for details.");
                }

                throw new InvalidOperationException("No geometry-bearing items were found in the current selection.");
            }

            logger.Info($"Geometry objects={geometryObjectCount}; fragments={fragmentCount}; triangles={triangleCount}");

            // The old file is deleted only after collection has succeeded, so a selection without
            // geometry leaves an earlier export in place.
            if (!appendToExisting && File.Exists(ifcPath))
            {
                File.Delete(ifcPath);
            }

            progress?.UpdateProgress(
                "Writing IFC geometry...",
                45,
                100,
                appendToExisting ? "Opening the existing IFC and appending the new parts." : "Creating the IFC model.");

            var propertySetsWritten = 0;
            // Everything up to validation runs inside this try. Any exception deletes a file this
            // call created, never an appended one, and is then rethrown.
            try
            {
                // xBIM is initialized before any store is opened or created. Validation asks for
                // initialization again on its own.
                XbimInitializer.EnsureInitialized();

                // Identify the authoring application and the editor to the store, which uses them
                // for the owner-history data of the entities it creates.
                var credentials = new Xbim.IO.XbimEditorCredentials
                {
                    ApplicationDevelopersName = "DaldeLin",
                    ApplicationFullName = _settings.ApplicationName,
                    ApplicationIdentifier = "TELMEREN-IfcExporter",
                    ApplicationVersion = _settings.ApplicationVersion,
                    EditorsFamilyName = "TELMEREN",
                    EditorsGivenName = "Data",
                    EditorsOrganisationName = "DaldeLin"
                };

                // Appending opens the existing file read-write, while a new export builds an
                // in-memory IFC4 store. In both cases the file on disk changes only when SaveAs
                // runs after the commit.
                using var model = appendToExisting
                    ? IfcStore.Open(ifcPath, credentials, accessMode: Xbim.IO.XbimDBAccess.ReadWrite)
                    : IfcStore.Create(credentials, Xbim.Common.Step21.XbimSchemaVersion.Ifc4, Xbim.IO.XbimStoreType.InMemoryModel);

                // Every entity of this export is created inside this single transaction. If an
                // exception leaves the scope before Commit, nothing is committed.
                using var transaction = model.BeginTransaction(appendToExisting ? "Append IFC Export" : "Create IFC Export");

                // An existing project is reused when appending. For a new store, a project is
                // created and its length unit is set from the Navisworks display unit. Either way
                // the scale is millimetres per IFC length unit, for example 1000 for metres, and
                // every mesh is divided by it below.
                var project = GetOrCreateProject(model, ifcPath);
                var exportLengthScale = appendToExisting
                    ? ResolveProjectLengthUnitToMillimeters(project, logger)
                    : ConfigureProjectLengthUnits(project, logger);
                var exportLengthUnitName = ResolveProjectLengthUnitName(project);
                logger.Info(
                    $"Active IFC length units='{exportLengthUnitName}' ({exportLengthScale.ToString("G17", CultureInfo.InvariantCulture)} mm per IFC unit).");
                // Looked up after the project exists, so a context set up together with the
                // project is found. Without one, shape representations are written with no context
                // and the styled material representation is skipped.
                var context = model.Instances.OfType<IfcGeometricRepresentationContext>().FirstOrDefault();
                // The empty key maps to the project, so payloads without a parent key attach
                // directly to it.
                var containers = new Dictionary<string, IfcObjectDefinition>(StringComparer.OrdinalIgnoreCase)
                {
                    [string.Empty] = project
                };
                // Materials are shared by style name across products, but only within this export.
                // The cache starts empty, so materials already present in an appended file are not
                // looked up.
                var materialCache = new Dictionary<string, IfcMaterial>(StringComparer.OrdinalIgnoreCase);
                // Seeded with every GlobalId already in the model, including the project's.
                // Appended products therefore never reuse an id, and re-exporting the same
                // selection into the same file gets keys suffixed with |append|2 and so on.
                var usedProductGlobalIds = new HashSet<string>(model.Instances.OfType<IIfcRoot>()
                    .Select(GetGlobalId)
                    .Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);

                var processedProducts = 0;

                foreach (var payload in payloads)
                {
                    processedProducts++;
                    progress?.UpdateProgress(
                        "Processing item...",
                        processedProducts,
                        payloads.Count,
                        $"Writing {payload.Name} ({processedProducts:n0}/{payloads.Count:n0})...");
                    // The unique key, not the payload's raw key, is the base for every id derived
                    // for this product (its aggregate, property sets and material association), so
                    // those ids stay distinct as well.
                    var stableProductKey = CreateUniqueStableKey(payload.StableKey, usedProductGlobalIds);
                    var parent = ResolveParentObject(model, project, containers, payload.ParentKey, usedProductGlobalIds);

                    // Each payload becomes a building element proxy aggregated under its parent.
                    // For the payloads built in this file that parent is the project, because
                    // their ParentKey is empty.
                    var product = model.Instances.New<Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy>();
                    product.GlobalId = CreateStableGlobalId(stableProductKey);
                    product.Name = new IfcLabel(payload.Name);
                    if (!string.IsNullOrWhiteSpace(payload.Description))
                    {
                        product.Description = new IfcText(payload.Description);
                    }
                    if (!string.IsNullOrWhiteSpace(payload.ObjectType))
                    {
                        product.ObjectType = new IfcLabel(payload.ObjectType);
                    }

                    var aggregate = model.Instances.New<IfcRelAggregates>();
                    aggregate.GlobalId = CreateStableGlobalId(stableProductKey + "|aggregate");
                    aggregate.RelatingObject = parent;
                    aggregate.RelatedObjects.Add(product);

                    var productShape = model.Instances.New<IfcProductDefinitionShape>();
                    var shapeRepresentation = model.Instances.New<IfcShapeRepresentation>();
                    if (context != null)
                    {
                        shapeRepresentation.ContextOfItems = context;
                    }
                    shapeRepresentation.RepresentationIdentifier = new IfcLabel("Body");
                    shapeRepresentation.RepresentationType = new IfcLabel("Tessellation");

                    foreach (var fragment in payload.MeshFragments)
                    {
                        // Each fragment becomes its own triangulated face set. Its vertices are
                        // stored in millimetres and are scaled into project units first.
                        var faceSet = IFCTriangulationBuilder.BuildIfcTriangulatedFaceSet(
                            model,
                            ConvertMeshMillimetersToModelUnits(fragment.Mesh, exportLengthScale), logger.Info);

                        // With only transparency exported, the color is a fixed gray of 0.74510
                        // per component, the value NormalizeColorComponent gives for 190 (190 /
                        // 255). With only colors exported, transparency is 0, which is opaque.
                        if (_settings.ExportColors || _settings.ExportTransparency)
                        {
                            var transparency = _settings.ExportTransparency ? fragment.Transparency : 0d;
                            var r = (float)(_settings.ExportColors ? fragment.ColorR : 0.7450980392156863d);
                            var g = (float)(_settings.ExportColors ? fragment.ColorG : 0.7450980392156863d);
                            var b = (float)(_settings.ExportColors ? fragment.ColorB : 0.7450980392156863d);

                            IFCTriangulationBuilder.AttachColorToFaceSet(
                                model,
                                faceSet,
                                r,
                                g,
                                b,
                                transparency,
                                message => logger.Info($"{payload.Name}: {message}"));
                        }

                        // All face sets go into the product's single Body representation. A
                        // product with three fragments therefore carries three items, each styled
                        // on its own.
                        shapeRepresentation.Items.Add(faceSet);
                    }

                    productShape.Representations.Add(shapeRepresentation);
                    product.Representation = productShape;

                    // In addition to the per-face-set styles, one material is associated with the
                    // product, taken from its dominant appearance.
                    if (_settings.ExportColors || _settings.ExportTransparency)
                    {
                        if (payload.MeshFragments.Count > 0)
                        {
                            AttachProductMaterial(model, product, payload.MeshFragments, context, stableProductKey, materialCache, logger);
                        }
                    }

                    // Adds the number of property sets actually related to this product, which
                    // feeds the result and the log.
                    propertySetsWritten += AttachProperties(model, product, payload, stableProductKey, logger);
                }

                // Committed before saving, because SaveAs writes the committed state of the store
                // to disk.
                transaction.Commit();
                progress?.UpdateProgress("Saving file...", 95, 100, "Writing the IFC to disk.");
                model.SaveAs(ifcPath, Xbim.IO.StorageType.Ifc);
                progress?.UpdateProgress("Validating IFC...", 99, 100, "Reopening the IFC read-only for validation.");
                // Validation reopens the saved file. If it throws, the catch below deletes a newly
                // created file even though it was already saved.
                ValidateExportedIfc(ifcPath, logger);
            }
            catch
            {
                // Only a file this call created is removed; an appended file stays as it is. A
                // failure while deleting is swallowed so that the original exception is the one
                // that propagates.
                if (!appendToExisting && File.Exists(ifcPath))
                {
                    try
                    {
                        File.Delete(ifcPath);
                    }
                    catch
                    {
                    }
                }

                throw;
            }

            stopwatch.Stop();
            logger.Info($"Property sets written={propertySetsWritten}");
            logger.Info($"Export complete. Duration={stopwatch.Elapsed}; Output='{ifcPath}'");

            // Units reports the Navisworks display label, not the resolved IFC unit name.
            return new IfcExportResult
            {
                OutputPath = ifcPath,
                LogPath = logger.Path,
                Schema = SupportedSchema,
                Units = _linearUnits.DisplayLabel,
                SelectedItemCount = selections.Count,
                GeometryObjectCount = geometryObjectCount,
                FragmentCount = fragmentCount,
                TriangleCount = triangleCount,
                PropertySetCount = propertySetsWritten,
                AppendedToExistingFile = appendToExisting,
                Duration = stopwatch.Elapsed
            };
        }

        /// <summary>
        /// Divides every vertex by the millimetres per IFC unit; with a scale of 1000 (metres),
        /// 2500 mm becomes 2.5. A non-positive scale counts as 1, and a scale within 1e-9 of 1
        /// returns the source mesh itself. Triangles keep the source vertex ids, which line up
        /// because vertices go into an empty mesh in source order, as with meshes built by
        /// CreateSubMesh.
        /// </summary>
        private DMesh3 ConvertMeshMillimetersToModelUnits(DMesh3 source, double modelUnitToMillimeters)
        {
            var safeScale = modelUnitToMillimeters > 0d ? modelUnitToMillimeters : 1d;
            var modelUnitsPerMillimeter = 1d / safeScale;
            if (Math.Abs(modelUnitsPerMillimeter - 1d) < 1e-9)
            {
                return source;
            }

            var scaled = new DMesh3(true, false, false, false);
            foreach (var v in source.VertexIndices())
            {
                var p = source.GetVertex(v);
                scaled.AppendVertex(new Vector3d(
                    p.x * modelUnitsPerMillimeter,
                    p.y * modelUnitsPerMillimeter,
                    p.z * modelUnitsPerMillimeter));
            }

            foreach (var t in source.TriangleIndices())
            {
                var tri = source.GetTriangle(t);
                scaled.AppendTriangle(tri.a, tri.b, tri.c, -1);
            }

            return scaled;
        }

        /// <summary>
        /// Turns one selection into either one payload for the whole selection or one payload per
        /// geometry-bearing descendant. Combined mode applies when
        /// CombineGeometryBySelectedParentItem is set or separate export is off. Otherwise each
        /// descendant needs matched paths and at least one accepted fragment to become a payload.
        /// The root's properties are read once and reused for every descendant.
        /// </summary>
        private List<IfcProductPayload> CollectPayloadsForSelection(IfcSelectionItem selection, IfcExporterLog logger)
        {
            var payloads = new List<IfcProductPayload>();
            var geometryBearingDescendants = IfcSelectionUtilities.GetGeometryBearingDescendants(selection.RootItem);
            _instanceStats.GeometryBearingDescendants += geometryBearingDescendants.Count;
            // Read once for the root. With properties off this is an empty map; combined mode
            // still attaches it under Relevant, but AttachProperties then writes nothing.
            var parentProperties = _settings.ExportProperties
                ? _propertyDumper.CollectAllPropertiesDetailed(selection.RootItem) ?? new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);

            if (_settings.CombineGeometryBySelectedParentItem || !_settings.ExportGeometryBearingDescendantsAsSeparateObjects)
            {
                // The stable key joins the selection key with an identity built from the root
                // paths, so the same selection yields the same product GlobalId on every export.
                var stableIdentity = IfcSelectionUtilities.BuildPathScopedIdentity(selection.RootPaths, selection.RootIdentity);
                var payload = new IfcProductPayload
                {
                    StableKey = selection.SelectionKey + "|scope|" + stableIdentity,
                    ParentKey = string.Empty,
                    Name = selection.DisplayName,
                    Description = selection.RootFullPath,
                    ObjectType = selection.SourceModelName
                };

                // pathContexts is null here, so AppendGeometryForCandidate resolves and matches
                // each descendant's paths itself.
                foreach (var candidate in geometryBearingDescendants)
                {
                    AppendGeometryForCandidate(selection, candidate, null, payload.MeshFragments, logger);
                }

                // A selection whose descendants produced no accepted fragment yields no payload
                // and therefore no product.
                if (payload.MeshFragments.Count > 0)
                {
                    payload.PropertySources.Add(new PropertySource("Relevant", parentProperties));
                    AddContextProperties(payload, selection, selection.RootItem);
                    payloads.Add(payload);
                }

                return payloads;
            }

            foreach (var candidate in geometryBearingDescendants)
            {
                // Only paths that match a captured root path survive. A descendant left without
                // any is skipped; its rejections have already been logged.
                var pathContexts = ResolveCandidatePathContexts(selection, candidate, logger);
                if (pathContexts.Count == 0)
                {
                    continue;
                }

                var stableIdentity = IfcSelectionUtilities.BuildPathScopedIdentity(pathContexts, IfcSelectionUtilities.GetModelItemIdentity(candidate));
                var payload = new IfcProductPayload
                {
                    StableKey = selection.SelectionKey + "|candidate|" + stableIdentity,
                    ParentKey = string.Empty,
                    Name = IfcSelectionUtilities.GetPreferredName(candidate),
                    Description = IfcSelectionUtilities.GetFullTreePath(candidate),
                    ObjectType = selection.SourceModelName
                };

                AppendGeometryForCandidate(selection, candidate, pathContexts, payload.MeshFragments, logger);
                if (payload.MeshFragments.Count == 0)
                {
                    continue;
                }

                if (_settings.ExportProperties)
                {
                    var candidateProperties = _propertyDumper.CollectAllPropertiesDetailed(candidate) ?? new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
                    // The descendant's own values come first, so on a name clash they keep the
                    // plain name and a differing root value is stored as Name (2).
                    var mergedProperties = MergePropertyMaps(candidateProperties, parentProperties);
                    payload.PropertySources.Add(new PropertySource("Relevant", mergedProperties));
                }

                AddContextProperties(payload, selection, candidate);

                payloads.Add(payload);
            }

            return payloads;
        }

        /// <summary>
        /// Collects the accepted fragments of one descendant, over each matched occurrence path,
        /// into destination. A path counts as accepted when any of its fragment groups passed the
        /// bounds test, and as a rejected alternate when all of them fell outside. A path that
        /// throws is counted as an extraction failure and skipped while the other paths continue.
        /// Properties of the path item take precedence over the candidate's for color and
        /// transparency.
        /// </summary>
        private void AppendGeometryForCandidate(
            IfcSelectionItem selection,
            ModelItem candidate,
            IReadOnlyList<IfcPathContext>? pathContexts,
            List<MeshFragmentPayload> destination,
            IfcExporterLog logger)
        {
            // Read once here and merged into each path item's properties below.
            var candidateNavisProps = _propertyDumper.CollectAllPropertiesDetailed(candidate) ?? new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
            var ancestorPaths = pathContexts != null
                ? pathContexts.ToList()
                : null;
            if (ancestorPaths == null)
            {
                ancestorPaths = ResolveCandidatePathContexts(selection, candidate, logger);
            }

            foreach (var pathContext in ancestorPaths)
            {
                try
                {
                    // Maps the COM path back to a managed item so that its own properties can be
                    // used. When no item is found, only the candidate's properties apply.
                    var pathModelItem = ComApiBridge.ToModelItem(pathContext.Path);
                    var navisProps = pathModelItem != null
                        ? _propertyDumper.CollectAllPropertiesDetailed(pathModelItem) ?? new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
                    var preferredProps = MergePropertyMaps(navisProps, candidateNavisProps);
                    var transparencyInfo = ExtractTransparencyInfo(preferredProps);
                    var fragmentMeshes = CollectFragmentMeshes(
                                 candidate,
                                 pathContext,
                                 preferredProps,
                                 transparencyInfo,
                                 logger,
                                 out var acceptedFragmentGroups,
                                 out var rejectedFragmentGroups);
                    foreach (var mesh in fragmentMeshes)
                    {
                        destination.Add(mesh);
                    }
                    var selectedPathIdentity = DescribeSelectedPaths(selection.RootPaths);
                    var candidatePathIdentity = DescribePath(pathContext);
                    // A path with no accepted and no rejected groups, for example one whose
                    // fragments all failed or had no triangles, is neither counted nor logged
                    // here.
                    if (acceptedFragmentGroups > 0)
                    {
                        _instanceStats.AcceptedInstancePaths++;
                        logger.Info(
                            $"INSTANCE MATCH SelectedPath='{selectedPathIdentity}' CandidatePath='{candidatePathIdentity}' " +
                            $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' " +
                            $"MatchReason='{pathContext.MatchReason};{pathContext.ResolutionSource};fragment-bounds' " +
                            $"Accepted=True AcceptedFragmentGroups={acceptedFragmentGroups} RejectedFragmentGroups={rejectedFragmentGroups}");
                    }
                    else if (rejectedFragmentGroups > 0)
                    {
                        _instanceStats.RejectedAlternateInstancePaths++;
                        logger.Info(
                            $"REJECTED ALTERNATE INSTANCE SelectedPath='{selectedPathIdentity}' CandidatePath='{candidatePathIdentity}' " +
                            $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' " +
                            $"LogicalIdentitySame={HaveSameLogicalIdentity(candidate, pathModelItem)} " +
                            $"PathMatch=True Reason='all-fragment-groups-outside-selected-instance-bounds'");
                    }
                }
                catch (Exception ex)
                {
                    TrackGeometryExtractionFailure(ex);
                    logger.Warn($"Skipped geometry for '{candidate.DisplayName}': {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Narrows a descendant's exact COM occurrence paths to those belonging to the selected
        /// instance. Without captured root paths, only a single direct-model-item path is trusted.
        /// With root paths, each candidate path is tried against the roots in order, and the first
        /// match sets its MatchReason. Unmatched paths are logged as rejected alternates. An empty
        /// result makes the callers skip the descendant.
        /// </summary>
        private List<IfcPathContext> ResolveCandidatePathContexts(
            IfcSelectionItem selection,
            ModelItem candidate,
            IfcExporterLog logger)
        {
            // When the descendant has no exact path at all, this warns and returns the empty list
            // without counting a rejection.
            var candidatePaths = IfcSelectionUtilities.GetExactPathContexts(candidate);
            if (candidatePaths.Count == 0)
            {
                logger.Warn(
                    $"INSTANCE MATCH SelectedPath='{DescribeSelectedPaths(selection.RootPaths)}' CandidatePath='(unavailable)' " +
                    $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' MatchReason='no-exact-com-occurrence-path' Accepted=False");
                return candidatePaths;
            }

            if (selection.RootPaths == null || selection.RootPaths.Count == 0)
            {
                // Two or more paths, or a single path from another resolution source, cannot be
                // tied to the selection, so all of them are rejected.
                if (candidatePaths.Count == 1 &&
                    string.Equals(candidatePaths[0].ResolutionSource, "direct-model-item-path", StringComparison.OrdinalIgnoreCase))
                {
                    candidatePaths[0].MatchReason = "direct-exact-path-without-captured-root";
                    return candidatePaths;
                }

                foreach (var path in candidatePaths)
                {
                    LogRejectedAlternateInstance(selection, candidate, path, "captured-root-path-unavailable-and-candidate-path-ambiguous", logger);
                }

                return new List<IfcPathContext>();
            }

            var matchedPaths = new List<IfcPathContext>();
            foreach (var candidatePath in candidatePaths)
            {
                var bestReason = "no-selected-root-path-match";
                var matched = false;
                foreach (var root in selection.RootPaths)
                {
                    // bestReason keeps the reason of the last root that failed. If roots A and B
                    // both fail, B's reason is the one logged.
                    if (!IfcSelectionUtilities.TryMatchRootPath(candidatePath, root, out var reason))
                    {
                        bestReason = reason;
                        continue;
                    }

                    candidatePath.MatchReason = reason;
                    matchedPaths.Add(candidatePath);
                    matched = true;
                    // The first matching root wins, and later roots are not tried for this path.
                    break;
                }

                if (!matched)
                {
                    LogRejectedAlternateInstance(selection, candidate, candidatePath, bestReason, logger);
                }
            }

            return matchedPaths;
        }

        /// <summary>
        /// Turns each fragment of one occurrence path into a mesh payload. Non-InwOaFragment3
        /// objects are ignored, and fragments outside the candidate's bounds count as rejected.
        /// Fragments without primitives or triangles are skipped uncounted, and only fragments that
        /// reach the result count as accepted. Every fragment of the path gets the same
        /// transparency. An exception inside one fragment is counted and logged, and the loop goes
        /// on.
        /// </summary>
        private List<MeshFragmentPayload> CollectFragmentMeshes(
            ModelItem candidate,
            IfcPathContext pathContext,
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisProps,
            TransparencyInfo transparencyInfo,
            IfcExporterLog logger,
            out int acceptedFragmentGroups,
            out int rejectedFragmentGroups)
        {
            var result = new List<MeshFragmentPayload>();
            acceptedFragmentGroups = 0;
            rejectedFragmentGroups = 0;
            var oPath = pathContext.Path;
            var pathModelItem = ComApiBridge.ToModelItem(oPath);
            // Resolved once per path, before the loop, so its log line appears once even if no
            // fragment is accepted.
            var fallbackColor = ResolveFallbackColor(pathModelItem ?? candidate, navisProps, logger);

            foreach (var fragmentObj in oPath.Fragments())
            {
                var fragment = fragmentObj as InwOaFragment3;
                if (fragment == null) continue;

                MeshFragmentPayload? fragmentPayload = null;

                try
                {
                    if (!FragmentBelongsToCandidateInstance(fragment, candidate, out var fragmentMatchReason))
                    {
                        rejectedFragmentGroups++;
                        continue;
                    }

                    // A false return without an exception means both collection passes ran but
                    // produced no indices, so the fragment is skipped silently.
                    if (!TryCollectFragmentMeshPrimitives(fragment, out var collector, out var collectionFailure))
                    {
                        if (collectionFailure != null)
                        {
                            TrackGeometryExtractionFailure(collectionFailure);
                            logger.Warn($"Skipped fragment primitive collection for '{candidate.DisplayName}': {collectionFailure.GetType().Name}: {collectionFailure.Message}");
                        }
                        continue;
                    }

                    var mesh = CreateSubMesh(collector, fragment, candidate, pathModelItem, logger);
                    if (mesh.TriangleCount == 0) continue;

                    var r = fallbackColor.Red;
                    var g = fallbackColor.Green;
                    var b = fallbackColor.Blue;
                    var colorSource = fallbackColor.Source;

                    // Collector colors may come on a 0..1 or a 0..255 scale, and
                    // NormalizeColorComponent maps both to 0..1 (128 becomes about 0.50196). A
                    // near-black result is treated as unset and the fallback is kept.
                    if (collector.HasColor && collector.FragmentColor.Length >= 3)
                    {
                        var primR = NormalizeColorComponent(collector.FragmentColor[0]);
                        var primG = NormalizeColorComponent(collector.FragmentColor[1]);
                        var primB = NormalizeColorComponent(collector.FragmentColor[2]);
                        if (IsReliableColor(primR, primG, primB))
                        {
                            r = primR;
                            g = primG;
                            b = primB;
                            colorSource = "Geometry fragment or primitive material diffuse color";
                        }
                        else
                        {
                            logger.Info(
                                $"Fragment color for '{candidate.DisplayName}' returned near-black primitive color " +
                                $"({primR:F5},{primG:F5},{primB:F5}); using fallback source '{fallbackColor.Source}' instead.");
                        }
                    }

                    logger.Info(
                        $"Fragment color for '{candidate.DisplayName}': source='{colorSource}', " +
                        $"Navis RGB=({r:F5},{g:F5},{b:F5}), " +
                        $"TransparencySource='{transparencyInfo.SourceName}', SourceValue={transparencyInfo.SourceValueText}, Interpretation='{transparencyInfo.Interpretation}', " +
                        $"FinalIfcTransparency={transparencyInfo.IfcTransparency:F5}");

                    fragmentPayload = new MeshFragmentPayload
                    {
                        Mesh = mesh,
                        ColorR = r,
                        ColorG = g,
                        ColorB = b,
                        Transparency = transparencyInfo.IfcTransparency
                    };
                    acceptedFragmentGroups++;
                }
                catch (Exception ex)
                {
                    TrackGeometryExtractionFailure(ex);
                    logger.Warn($"Skipped fragment mesh build for '{candidate.DisplayName}': {ex.GetType().Name}: {ex.Message}");
                }

                // Added after the try, so only fragments that passed every step reach the result.
                if (fragmentPayload != null)
                {
                    result.Add(fragmentPayload);
                }
            }

            return result;
        }

        /// <summary>
        /// Tests whether a fragment's world box overlaps the candidate's managed bounding box, with
        /// both widened by a tolerance. Missing candidate bounds, an empty or invalid fragment box,
        /// or an exception while reading it all count as belonging. A fragment is therefore only
        /// excluded when both boxes are known. reason tells which outcome applied.
        /// </summary>
        private bool FragmentBelongsToCandidateInstance(InwOaFragment3 fragment, ModelItem candidate, out string reason)
        {
            reason = "fragment-world-bounds-unavailable";
            if (!TryGetManagedBounds(candidate, out var candidateBounds))
            {
                return true;
            }

            AxisAlignedBounds fragmentBounds;
            try
            {
                var fragmentBox = fragment.GetWorldBox();
                if (fragmentBox == null || fragmentBox.IsEmpty)
                {
                    return true;
                }

                // Min and max are taken per axis from both corners, so a box with swapped corners
                // still gives ordered bounds.
                fragmentBounds = new AxisAlignedBounds(
                    Math.Min(fragmentBox.min_pos.data1, fragmentBox.max_pos.data1),
                    Math.Min(fragmentBox.min_pos.data2, fragmentBox.max_pos.data2),
                    Math.Min(fragmentBox.min_pos.data3, fragmentBox.max_pos.data3),
                    Math.Max(fragmentBox.min_pos.data1, fragmentBox.max_pos.data1),
                    Math.Max(fragmentBox.min_pos.data2, fragmentBox.max_pos.data2),
                    Math.Max(fragmentBox.min_pos.data3, fragmentBox.max_pos.data3));
            }
            catch
            {
                return true;
            }

            if (!fragmentBounds.IsValid)
            {
                return true;
            }

            var tolerance = ComputeInstanceBoundsTolerance(candidateBounds, fragmentBounds);
            // Both boxes are widened by the tolerance, so a separation of up to twice the
            // tolerance still counts as overlap. With a tolerance of 0.5, a gap of 0.9 on X is
            // accepted and a gap of 1.1 is not.
            var overlaps =
                candidateBounds.MinX - tolerance <= fragmentBounds.MaxX + tolerance &&
                candidateBounds.MaxX + tolerance >= fragmentBounds.MinX - tolerance &&
                candidateBounds.MinY - tolerance <= fragmentBounds.MaxY + tolerance &&
                candidateBounds.MaxY + tolerance >= fragmentBounds.MinY - tolerance &&
                candidateBounds.MinZ - tolerance <= fragmentBounds.MaxZ + tolerance &&
                candidateBounds.MaxZ + tolerance >= fragmentBounds.MinZ - tolerance;

            reason = overlaps
                ? "fragment-world-bounds-overlap"
                : "fragment-world-bounds-outside-candidate";
            return overlaps;
        }

        /// <summary>
        /// Returns 1% of the larger box diagonal, clamped between 0.25 mm and 5 mm expressed in
        /// document units. With metres (1000 mm each) the clamp range is 0.00025 to 0.005. A 2 m
        /// diagonal gives 0.02, clamped down to 0.005; a 0.01 m diagonal gives 0.0001, raised to
        /// 0.00025. A non-positive unit factor is treated as millimetres.
        /// </summary>
        private double ComputeInstanceBoundsTolerance(
            in AxisAlignedBounds candidateBounds,
            in AxisAlignedBounds fragmentBounds)
        {
            var safeUnitFactor = _linearUnits.DocumentUnitToMillimeters > 0d
                ? _linearUnits.DocumentUnitToMillimeters
                : 1d;
            var minimumMillimeters = 0.25d;
            var maximumMillimeters = 5d;
            var minimum = minimumMillimeters / safeUnitFactor;
            var maximum = maximumMillimeters / safeUnitFactor;
            return Math.Min(
                Math.Max(Math.Max(candidateBounds.DiagonalLength, fragmentBounds.DiagonalLength) * 0.01d, minimum),
                maximum);
        }

        /// <summary>
        /// Counts and logs one rejected path. Mapping the path to a managed item is best-effort; if
        /// it fails, the identity check in the log reports False.
        /// </summary>
        private void LogRejectedAlternateInstance(
            IfcSelectionItem selection,
            ModelItem candidate,
            IfcPathContext candidatePath,
            string reason,
            IfcExporterLog logger)
        {
            _instanceStats.RejectedAlternateInstancePaths++;
            ModelItem? candidatePathModelItem = null;
            try
            {
                candidatePathModelItem = ComApiBridge.ToModelItem(candidatePath.Path);
            }
            catch
            {
            }

            logger.Info(
                $"REJECTED ALTERNATE INSTANCE SelectedPath='{DescribeSelectedPaths(selection.RootPaths)}' CandidatePath='{DescribePath(candidatePath)}' " +
                $"CandidateName='{IfcSelectionUtilities.GetPreferredName(candidate)}' " +
                $"LogicalIdentitySame={HaveSameLogicalIdentity(candidate, candidatePathModelItem)} " +
                $"PathMatch=False Reason='{reason}'");
        }

        /// <summary>
        /// Two items count as the same logical item when they are equal or share a non-empty
        /// instance GUID. A missing item or any exception gives false.
        /// </summary>
        private static bool HaveSameLogicalIdentity(ModelItem candidate, ModelItem? pathItem)
        {
            if (candidate == null || pathItem == null)
            {
                return false;
            }

            try
            {
                if (candidate.Equals(pathItem))
                {
                    return true;
                }

                return candidate.InstanceGuid != Guid.Empty &&
                    candidate.InstanceGuid == pathItem.InstanceGuid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins every path's identity with " || ", or returns the placeholder when the list is
        /// null or empty.
        /// </summary>
        private static string DescribeSelectedPaths(IReadOnlyList<IfcPathContext>? paths)
        {
            if (paths == null || paths.Count == 0)
            {
                return "(unavailable)";
            }

            return string.Join(" || ", paths.Select(DescribePath));
        }

        private static string DescribePath(IfcPathContext? path)
        {
            if (path == null)
            {
                return "(unavailable)";
            }

            var identity = IfcSelectionUtilities.BuildPathContextIdentity(path);
            if (!string.IsNullOrWhiteSpace(identity))
            {
                return identity;
            }

            return "(unavailable)";
        }

        /// <summary>
        /// First asks the fragment for primitives with per-vertex color. If that throws or yields
        /// no indices, it retries with no vertex properties. failure keeps the first exception
        /// seen, so an error from the color pass is reported even when the plain pass also fails.
        /// The result is true only when the pass used produced indices, and collector is that
        /// pass's collector.
        /// </summary>
        private bool TryCollectFragmentMeshPrimitives(
            InwOaFragment3 fragment,
            out PrimitiveCollector collector,
            out Exception? failure)
        {
            collector = new PrimitiveCollector();
            failure = null;

            try
            {
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                if (collector.Indices.Count > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // A fresh collector, so that data partly written by the failed color pass cannot mix
            // into the retry.
            collector = new PrimitiveCollector();
            try
            {
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eNONE, collector);
                return collector.Indices.Count > 0;
            }
            catch (Exception ex)
            {
                failure ??= ex;
                return false;
            }
        }

        /// <summary>
        /// Every failure raises the general counter, and access-denied failures also raise their
        /// own, so the access-denied count never exceeds the general one.
        /// </summary>
        private void TrackGeometryExtractionFailure(Exception ex)
        {
            _geometryExtractionFailureCount++;
            if (IsAccessDenied(ex))
            {
                _geometryAccessDeniedCount++;
            }
        }

        /// <summary>
        /// Recognised by exception type, by a fixed HResult value, or by the message text compared
        /// case-insensitively.
        /// </summary>
        private static bool IsAccessDenied(Exception ex)
        {
            return ex is UnauthorizedAccessException ||
                ex.HResult == unchecked((int)0x80070005) ||
                ex.Message.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private DMesh3 CreateSubMesh(
            PrimitiveCollector collector,
            InwOaFragment3 fragment,
            ModelItem candidate,
            ModelItem? pathItem,
            IfcExporterLog logger)
        {
            var mesh = new DMesh3(true, false, false, false);

            AppendCollectorToMesh(mesh, collector, fragment, candidate, pathItem, logger);
            return mesh;
        }

        /// <summary>
        /// Transforms each collected vertex by the fragment's local-to-world matrix, converts it
        /// from document units to millimetres and, unless model coordinates are preserved, shifts
        /// it by the export origin. With metre units, a world point (12, 4, 0) becomes (12000,
        /// 4000, 0) mm, stored as (2000, 4000, 0) if the origin is (10000, 0, 0). Indices are read
        /// in triples and offset by the earlier vertex count.
        /// </summary>
        private void AppendCollectorToMesh(
            DMesh3 destination,
            PrimitiveCollector collector,
            InwOaFragment3 fragment,
            ModelItem candidate,
            ModelItem? pathItem,
            IfcExporterLog logger)
        {
            // Empty vertex or index lists leave the mesh untouched. CreateSubMesh then returns a
            // mesh without triangles, which the caller skips.
            if (collector.Vertices.Count == 0 || collector.Indices.Count == 0)
            {
                return;
            }

            var vertexOffset = destination.VertexCount;
            // Read before the loop. If it throws, nothing has been appended yet, and
            // CollectFragmentMeshes catches the exception and skips the fragment.
            var modelM = GetFragmentLocalToWorldMatrix(fragment, candidate, pathItem, logger);

            foreach (var vertex in collector.Vertices)
            {
                var world = TransformPoint(modelM, vertex[0], vertex[1], vertex[2]);
                var x = world[0] * _linearUnits.DocumentUnitToMillimeters;
                var y = world[1] * _linearUnits.DocumentUnitToMillimeters;
                var z = world[2] * _linearUnits.DocumentUnitToMillimeters;
                if (!_settings.PreserveModelCoordinates)
                {
                    if (_exportOriginMm.Length == 0)
                    {
                        _exportOriginMm = new[] { x, y, z };
                    }

                    x -= _exportOriginMm[0];
                    y -= _exportOriginMm[1];
                    z -= _exportOriginMm[2];
                }

                destination.AppendVertex(new Vector3d(x, y, z));
            }

            for (var i = 0; i < collector.Indices.Count; i += 3)
            {
                destination.AppendTriangle(
                    vertexOffset + collector.Indices[i],
                    vertexOffset + collector.Indices[i + 1],
                    vertexOffset + collector.Indices[i + 2],
                    -1);
            }
        }

        /// <summary>
        /// Copies the 16 elements of the COM transform, read from array positions 1 through 16,
        /// into a zero-based array that TransformPoint reads row by row. A null transform gives the
        /// identity.
        /// </summary>
        private static double[] BuildMatrix(InwLTransform3f? transform)
        {
            if (transform == null) return CreateIdentityMatrix();

            var flatArray = (Array)transform.Matrix;
            var matrix = new double[16];
            for (var i = 0; i < 16; i++)
            {
                matrix[i] = Convert.ToDouble(flatArray.GetValue(i + 1), CultureInfo.InvariantCulture);
            }

            return matrix;
        }

        private static double[] CreateIdentityMatrix() => new[]
        {
            1d, 0d, 0d, 0d,
            0d, 1d, 0d, 0d,
            0d, 0d, 1d, 0d,
            0d, 0d, 0d, 1d
        };

        /// <summary>
        /// Uses only the fragment's own local-to-world matrix. Any failure is rethrown with the
        /// owner's name, so the fragment is dropped rather than placed by some other transform.
        /// </summary>
        private static double[] GetFragmentLocalToWorldMatrix(InwOaFragment3 fragment, ModelItem candidate, ModelItem? pathItem, IfcExporterLog logger)
        {
            try
            {
                var matrix = BuildMatrix(fragment.GetLocalToWorldMatrix());
                logger.Info($"Resolved geometry transform for '{DescribeTransformOwner(pathItem ?? candidate)}': source='fragment.localToWorld'.");
                return matrix;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Unable to read the authoritative fragment local-to-world matrix for '{DescribeTransformOwner(pathItem ?? candidate)}'. " +
                    "The fragment was not exported because substituting an item or model transform can rotate or mirror individual fitting components.",
                    ex);
            }
        }

        /// <summary>
        /// Prefers the display name and falls back to the instance GUID in hyphenated D form.
        /// </summary>
        private static string DescribeTransformOwner(ModelItem? item)
        {
            if (item == null)
            {
                return "(unknown)";
            }

            if (!string.IsNullOrWhiteSpace(item.DisplayName))
            {
                return item.DisplayName;
            }

            return item.InstanceGuid.ToString("D");
        }

        /// <summary>
        /// Null or empty boxes fail. Otherwise the bounds are built from Min and Max and accepted
        /// only when IsValid holds.
        /// </summary>
        private static bool TryCreateBounds(BoundingBox3D? box, out AxisAlignedBounds bounds)
        {
            if (box == null || box.IsEmpty)
            {
                bounds = default;
                return false;
            }

            bounds = new AxisAlignedBounds(
                box.Min.X,
                box.Min.Y,
                box.Min.Z,
                box.Max.X,
                box.Max.Y,
                box.Max.Z);
            return bounds.IsValid;
        }

        /// <summary>
        /// Tries BoundingBox(true) first and BoundingBox() second, swallowing exceptions from each.
        /// Returns false for a null item or when neither call gives valid bounds.
        /// </summary>
        private static bool TryGetManagedBounds(ModelItem? item, out AxisAlignedBounds bounds)
        {
            if (item == null)
            {
                bounds = default;
                return false;
            }

            try
            {
                if (TryCreateBounds(item.BoundingBox(true), out bounds))
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (TryCreateBounds(item.BoundingBox(), out bounds))
                {
                    return true;
                }
            }
            catch
            {
            }

            bounds = default;
            return false;
        }

        /// <summary>
        /// Multiplies the row vector (x, y, z, 1) by the matrix: each result component sums v[row]
        /// times element row*4+col, so translation sits in elements 12 to 14. An identity with
        /// elements 12 to 14 set to (5, 0, 2) maps (1, 1, 1) to (6, 1, 3). The w component is
        /// dropped without any division.
        /// </summary>
        private static double[] TransformPoint(double[] matrix, float x, float y, float z)
        {
            var v = new[] { x, y, z, 1d };
            var temp = new double[4];
            for (var col = 0; col < 4; col++)
            {
                for (var row = 0; row < 4; row++)
                {
                    temp[col] += matrix[row * 4 + col] * v[row];
                }
            }

            return new[] { temp[0], temp[1], temp[2] };
        }

        /// <summary>
        /// Carries the chosen IFC transparency (0 opaque to 1 fully clear) together with the raw
        /// text, how it was read and the category.property it came from, all for logging. Default
        /// is opaque with source None.
        /// </summary>
        private readonly struct TransparencyInfo
        {
            public static TransparencyInfo Default => new TransparencyInfo(0d, "0", "No reliable Navis transparency found; using opaque default", "None");

            public TransparencyInfo(double ifcTransparency, string sourceValueText, string interpretation, string sourceName)
            {
                IfcTransparency = ifcTransparency;
                SourceValueText = sourceValueText ?? string.Empty;
                Interpretation = interpretation ?? string.Empty;
                SourceName = sourceName ?? string.Empty;
            }

            public double IfcTransparency { get; }
            public string SourceValueText { get; }
            public string Interpretation { get; }
            public string SourceName { get; }
        }

        /// <summary>
        /// Scans every property whose lowercase name contains transp or opacity, skipping names
        /// that contain fade. Text after the first colon is used, a trailing % divides by 100, and
        /// parsing tries invariant culture, then current culture. An Opacity of "Value: 75%" gives
        /// 0.75, then transparency 0.25. Without %, nothing is rescaled, so a transparency of 50
        /// clamps to 1. The highest candidate wins, ties going to the later one.
        /// </summary>
        private static TransparencyInfo ExtractTransparencyInfo(Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisProps)
        {
            var best = TransparencyInfo.Default;
            foreach (var cat in navisProps)
            {
                foreach (var kvp in cat.Value)
                {
                    var key = kvp.Key.ToLowerInvariant();
                    if (!(key.Contains("transp") || key.Contains("opacity")))
                    {
                        continue;
                    }

                    if (key.Contains("fade"))
                    {
                        continue;
                    }

                    var raw = kvp.Value?.DisplayValue?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    var cleaned = raw.Contains(":") ? raw.Substring(raw.IndexOf(':') + 1).Trim() : raw;
                    var hasPercent = cleaned.EndsWith("%", StringComparison.Ordinal);
                    cleaned = cleaned.TrimEnd('%').Trim();

                    // Invariant culture comes first so that "0.5" parses the same everywhere. The
                    // current culture is tried second and accepts "0,5" where the comma is the
                    // decimal separator.
                    if (!(double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                        || double.TryParse(cleaned, NumberStyles.Float, CultureInfo.CurrentCulture, out value)))
                    {
                        continue;
                    }

                    if (hasPercent)
                    {
                        value /= 100d;
                    }

                    // Negative/NaN-Manage
                    if (value < 0d || double.IsNaN(value) || double.IsInfinity(value))
                    {
                        continue;
                    }

                    // opacity      -> herkömmliche transparenz interpretieren
                    string interpretation = key.Contains("opacity")
                        ? "Navis opacity converted to IFC transparency"
                        : "Navis transparency used directly as IFC transparency";

                    var ifcTransparency = key.Contains("opacity")
                        ? (1.0 - value)
                        : value;

                    ifcTransparency = Clamp01(ifcTransparency); // clamp immer anwenden

                    // höchste Transparency gewinnt
                    if (ifcTransparency >= best.IfcTransparency)
                    {
                        best = new TransparencyInfo(
                            ifcTransparency,
                            raw,
                            interpretation,
                            cat.Key + "." + kvp.Key);
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Keeps the normalized 0..1 components used for IFC together with the raw values they came
        /// from and a source label, both of which are written to the log.
        /// </summary>
        private readonly struct ColorInfo
        {
            public ColorInfo(double red, double green, double blue, float rawRed, float rawGreen, float rawBlue, string source)
            {
                Red = red;
                Green = green;
                Blue = blue;
                RawRed = rawRed;
                RawGreen = rawGreen;
                RawBlue = rawBlue;
                Source = source ?? string.Empty;
            }

            public double Red { get; }
            public double Green { get; }
            public double Blue { get; }
            public float RawRed { get; }
            public float RawGreen { get; }
            public float RawBlue { get; }
            public string Source { get; }

            public ColorInfo WithSource(string source) => new ColorInfo(Red, Green, Blue, RawRed, RawGreen, RawBlue, source);
        }

        /// <summary>
        /// A plain min/max box. Candidate and fragment boxes are compared directly, value against
        /// value.
        /// </summary>
        private readonly struct AxisAlignedBounds
        {
            public AxisAlignedBounds(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            {
                MinX = minX;
                MinY = minY;
                MinZ = minZ;
                MaxX = maxX;
                MaxY = maxY;
                MaxZ = maxZ;
            }

            public double MinX { get; }
            public double MinY { get; }
            public double MinZ { get; }
            public double MaxX { get; }
            public double MaxY { get; }
            public double MaxZ { get; }

            /// <summary>
            /// Valid means all six values are finite and each minimum is no greater than its
            /// maximum. A zero-size box is still valid.
            /// </summary>
            public bool IsValid =>
                !double.IsNaN(MinX) &&
                !double.IsNaN(MinY) &&
                !double.IsNaN(MinZ) &&
                !double.IsNaN(MaxX) &&
                !double.IsNaN(MaxY) &&
                !double.IsNaN(MaxZ) &&
                !double.IsInfinity(MinX) &&
                !double.IsInfinity(MinY) &&
                !double.IsInfinity(MinZ) &&
                !double.IsInfinity(MaxX) &&
                !double.IsInfinity(MaxY) &&
                !double.IsInfinity(MaxZ) &&
                MinX <= MaxX &&
                MinY <= MaxY &&
                MinZ <= MaxZ;

            public double DiagonalLength
            {
                get
                {
                    var dx = MaxX - MinX;
                    var dy = MaxY - MinY;
                    var dz = MaxZ - MinZ;
                    return Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
            }
        }

        /// <summary>
        /// Picks a default color for one path, in this order: the item's first geometry color, an
        /// RGB found in its merged properties, the nearest ancestor whose first geometry has a
        /// color, then a neutral gray from 190. Each step is accepted only if it is not near-black.
        /// The chosen source is logged with both raw and normalized values.
        /// </summary>
        private static ColorInfo ResolveFallbackColor(ModelItem? startItem, Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisProps, IfcExporterLog logger)
        {
            var geometry = startItem!.FindFirstGeometry();
            ColorInfo color;
            if (geometry != null && TryNormalizeGeometryColor(geometry, out color) && IsReliableColor(color))
            {
                logger.Info($"Fallback color source for '{startItem.DisplayName}': {color.Source}, " +
                            $"Navis RGB=({color.RawRed:G6},{color.RawGreen:G6},{color.RawBlue:G6}), " +
                            $"IFC RGB=({color.Red:F5},{color.Green:F5},{color.Blue:F5})");
                return color;
            }

              // Navis Display/Material properties
            if (NavisColorScanner.TryFindRGBInNavisProps(ToDisplayValueDictionary(navisProps), out var pr, out var pg, out var pb))
            {
                var propColor = CreateColorInfo(pr, pg, pb, "Model item appearance or permanent material color");
                if (IsReliableColor(propColor))
                {
                    logger.Info($"Fallback color source for '{startItem.DisplayName}': {propColor.Source}, " +
                                $"Navis RGB=({propColor.RawRed:G6},{propColor.RawGreen:G6},{propColor.RawBlue:G6}), " +
                                $"IFC RGB=({propColor.Red:F5},{propColor.Green:F5},{propColor.Blue:F5})");
                    return propColor;
                }
            }

            // Parent geometry
            for (var parent = startItem!.Parent; parent != null; parent = parent.Parent)
            {
                var parentGeometry = parent.FindFirstGeometry();
                if (parentGeometry != null && TryNormalizeGeometryColor(parentGeometry, out var parentColor) && IsReliableColor(parentColor))
                {
                    parentColor = parentColor.WithSource("Parent model-item color");
                    logger.Info($"Fallback color source for '{startItem.DisplayName}': {parentColor.Source}, " +
                                $"Navis RGB=({parentColor.RawRed:G6},{parentColor.RawGreen:G6},{parentColor.RawBlue:G6}), " +
                                $"IFC RGB=({parentColor.Red:F5},{parentColor.Green:F5},{parentColor.Blue:F5})");
                    return parentColor;
                }
            }

            // 190 on the 0..255 scale normalizes to 190 / 255, about 0.74510 per component.
            var defaultColor = CreateColorInfo(190f, 190f, 190f, "Neutral light-gray fallback color");
            logger.Info($"Fallback color source for '{startItem.DisplayName}': {defaultColor.Source}, " +
                        $"Navis RGB=({defaultColor.RawRed:G6},{defaultColor.RawGreen:G6},{defaultColor.RawBlue:G6}), " +
                        $"IFC RGB=({defaultColor.Red:F5},{defaultColor.Green:F5},{defaultColor.Blue:F5})");
            return defaultColor;
        }

        private static bool TryNormalizeGeometryColor(ModelGeometry geometry, out ColorInfo color)
        {
            color = default;
            if (geometry == null) return false;

            try
            {
                // An exception while reading the active color makes this step fail and moves on to
                // the next fallback instead of stopping the export.
                color = CreateColorInfo((float)geometry.ActiveColor.R, (float)geometry.ActiveColor.G, (float)geometry.ActiveColor.B, "Fragment appearance color");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens the value records to their display text, with null becoming empty, so that the
        /// color scanner can work on strings. Lookups stay case-insensitive.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ToDisplayValueDictionary(Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> navisProps)
        {
            var converted = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var category in navisProps)
            {
                var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in category.Value)
                {
                    properties[property.Key] = property.Value?.DisplayValue ?? string.Empty;
                }

                converted[category.Key] = properties;
            }

            return converted;
        }

        /// <summary>
        /// Saves the active view's clipping planes as a string, clears them, and returns a scope
        /// that writes them back on dispose. Clearing tries TrySetClippingPlanes and uses
        /// SetClippingPlanes when that returns false. Returns null when there is nothing to
        /// restore: no active view, planes that cannot be read, no planes set, or a failed clear.
        /// </summary>
        private IDisposable? SuspendActiveViewClipping(IfcExporterLog logger)
        {
            var view = global::Autodesk.Navisworks.Api.Application.ActiveDocument?.ActiveView;
            if (view == null)
            {
                return null;
            }

            string clippingJson;
            try
            {
                clippingJson = view.GetClippingPlanes() ?? string.Empty;
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to read active view clipping before IFC export: {ex.GetType().Name}: {ex.Message}");
                return null;
            }

            if (string.IsNullOrWhiteSpace(clippingJson))
            {
                return null;
            }

            try
            {
                if (!view.TrySetClippingPlanes(string.Empty))
                {
                    view.SetClippingPlanes(string.Empty);
                }

                logger.Info("Temporarily disabled active view clipping so the IFC exporter captures full model geometry.");
                return new ActiveViewClippingScope(view, clippingJson, logger);
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to disable active view clipping before IFC export: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Restores the saved clipping string at most once. A restore failure is only logged, so it
        /// never replaces an exception thrown during collection.
        /// </summary>
        private sealed class ActiveViewClippingScope : IDisposable
        {
            private readonly global::Autodesk.Navisworks.Api.View _view;
            private readonly string _clippingJson;
            private readonly IfcExporterLog _logger;
            private bool _disposed;

            public ActiveViewClippingScope(global::Autodesk.Navisworks.Api.View view, string clippingJson, IfcExporterLog logger)
            {
                _view = view;
                _clippingJson = clippingJson ?? string.Empty;
                _logger = logger;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                // Marked disposed before the attempt, so a failed restore is not tried again.
                _disposed = true;
                try
                {
                    if (!_view.TrySetClippingPlanes(_clippingJson))
                    {
                        _view.SetClippingPlanes(_clippingJson);
                    }

                    _logger.Info("Restored active view clipping after IFC geometry collection.");
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Unable to restore active view clipping after IFC export: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        private static ColorInfo CreateColorInfo(float rawRed, float rawGreen, float rawBlue, string source)
        {
            return new ColorInfo(
                NormalizeColorComponent(rawRed),
                NormalizeColorComponent(rawGreen),
                NormalizeColorComponent(rawBlue),
                rawRed,
                rawGreen,
                rawBlue,
                source);
        }

        private static bool IsReliableColor(ColorInfo color)
            => IsReliableColor(color.Red, color.Green, color.Blue);

        /// <summary>
        /// For example, (0, 0, 0.0002) passes because blue exceeds 0.0001, while (0.00005, 0, 0) is
        /// rejected.
        /// </summary>
        private static bool IsReliableColor(double red, double green, double blue)
            => red > 0.0001 || green > 0.0001 || blue > 0.0001; // reject full black

        /// <summary>
        /// Values above 1 and up to 255 are treated as 0..255 and divided by 255; 0..1 values stay
        /// as they are; anything else is clamped. So 128 gives 0.50196, 0.4 stays 0.4, 300 gives 1
        /// and -2 gives 0. Exactly 1 stays 1, not 1 / 255. NaN or infinity gives 190 / 255.
        /// </summary>
        private static double NormalizeColorComponent(float value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return 0.7450980392156863d;
            }

            var normalized = (double)value;
            if (normalized > 1d && normalized <= 255d)
            {
                normalized /= 255d;
            }

            return Clamp01(normalized);
        }

        /// <summary>
        /// Non-finite values collapse to 0 here, whereas NormalizeColorComponent maps them to the
        /// gray value.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return 0d;
            if (value < 0d) return 0d;
            if (value > 1d) return 1d;
            return value;
        }

        /// <summary>
        /// Maps a parent key to its container. An empty key gives the project, a key seen before
        /// gives its cached container, and a proxy already in the model with the key's GlobalId is
        /// reused and cached. Otherwise a new proxy, named after the last '/' segment of the key,
        /// is created and aggregated under the project.
        /// </summary>
        private static IfcObjectDefinition ResolveParentObject(
            IfcStore model,
            IfcProject project,
            IDictionary<string, IfcObjectDefinition> containers,
            string parentKey,
            ISet<string> usedGlobalIds)
        {
            if (string.IsNullOrWhiteSpace(parentKey))
            {
                return project;
            }

            if (containers.TryGetValue(parentKey, out var existing))
            {
                return existing;
            }

            var globalId = CreateStableGlobalId(parentKey);
            var existingContainer = model.Instances
                .OfType<Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy>()
                .FirstOrDefault(proxy => string.Equals(GetGlobalId(proxy), globalId, StringComparison.OrdinalIgnoreCase));
            if (existingContainer != null)
            {
                containers[parentKey] = existingContainer;
                return existingContainer;
            }

            var container = model.Instances.New<Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy>();
            var uniqueParentKey = CreateUniqueStableKey(parentKey, usedGlobalIds);
            container.GlobalId = CreateStableGlobalId(uniqueParentKey);
            container.Name = new IfcLabel(parentKey.Split('/').LastOrDefault() ?? "Selected Item");

            var aggregate = model.Instances.New<IfcRelAggregates>();
            aggregate.GlobalId = CreateStableGlobalId(uniqueParentKey + "|aggregate");
            aggregate.RelatingObject = project;
            aggregate.RelatedObjects.Add(container);

            containers[parentKey] = container;
            return container;
        }

        /// <summary>
        /// Reuses the first project in the model. A new project gets a GlobalId derived from the
        /// output path, the file name without its extension as its name, and xBIM's SIUnitsUK
        /// initialization.
        /// </summary>
        private static IfcProject GetOrCreateProject(IfcStore model, string ifcPath)
        {
            var project = model.Instances.OfType<IfcProject>().FirstOrDefault();
            if (project != null)
            {
                return project;
            }

            project = model.Instances.New<IfcProject>();
            project.GlobalId = CreateStableGlobalId("project|" + ifcPath);
            project.Name = new IfcLabel(Path.GetFileNameWithoutExtension(ifcPath));
            project.Initialize(Xbim.Common.ProjectUnits.SIUnitsUK);
            return project;
        }

        /// <summary>
        /// Sets the project's length unit to match the Navisworks display unit and returns
        /// millimetres per IFC unit. SI units use the metre with a prefix, and mils and microinches
        /// get a custom unit. An unknown unit or an error falls back to millimetres. The scale is 1
        /// when the base label is Millimeters and the display factor otherwise; if that factor is
        /// not positive, it is read back from the project.
        /// </summary>
        private double ConfigureProjectLengthUnits(IfcProject project, IfcExporterLog logger)
        {
            if (project.UnitsInContext == null)
            {
                return 1d;
            }

            var displayUnitLabel = _linearUnits.DisplayUnitDisplayName;
            var displayUnit = _linearUnits.DisplayUnit;
            double scaleMillimetersPerUnit;

            try
            {
                switch (displayUnit)
                {
                    case Units.Meters:
                        project.UnitsInContext.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, null);
                        break;
                    case Units.Millimeters:
                        project.UnitsInContext.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.MILLI);
                        break;
                    case Units.Centimeters:
                        project.UnitsInContext.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.CENTI);
                        break;
                    case Units.Kilometers:
                        project.UnitsInContext.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.KILO);
                        break;
                    case Units.Micrometers:
                        project.UnitsInContext.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.MICRO);
                        break;
                    case Units.Feet:
                        project.UnitsInContext.SetOrChangeConversionUnit(IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.Foot);
                        break;
                    case Units.Inches:
                        project.UnitsInContext.SetOrChangeConversionUnit(IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.Inch);
                        break;
                    case Units.Yards:
                        project.UnitsInContext.SetOrChangeConversionUnit(IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.Yard);
                        break;
                    case Units.Miles:
                        project.UnitsInContext.SetOrChangeConversionUnit(IfcUnitEnum.LENGTHUNIT, ConversionBasedUnit.Mile);
                        break;
                    case Units.Mils:
                        // The factor is in millimetres per unit with a millimetre SI component, so
                        // TryResolveConversionBasedUnitToMillimeters reads it back as 0.0254 × 1 =
                        // 0.0254 mm per mil.
                        SetCustomConversionLengthUnit(project, "mil", 0.0254d, IfcSIUnitName.METRE, IfcSIPrefix.MILLI);
                        break;
                    case Units.Microinches:
                        SetCustomConversionLengthUnit(project, "microinch", 0.0000254d, IfcSIUnitName.METRE, IfcSIPrefix.MILLI);
                        break;
                    default:
                        project.UnitsInContext.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.MILLI);
                        displayUnitLabel = "Millimeters";
                        break;
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to configure IFC project units for Navis display units '{_linearUnits.DisplayLabel}': {ex.GetType().Name}: {ex.Message}. Falling back to millimeters.");
                project.UnitsInContext.SetOrChangeSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.MILLI);
                displayUnitLabel = "Millimeters";
            }

            scaleMillimetersPerUnit = string.Equals(displayUnitLabel, "Millimeters", StringComparison.OrdinalIgnoreCase)
                ? 1d
                : _linearUnits.DisplayUnitToMillimeters;
            if (scaleMillimetersPerUnit <= 0d)
            {
                scaleMillimetersPerUnit = ResolveProjectLengthUnitToMillimeters(project, logger);
            }

            var resolvedLabel = ResolveProjectLengthUnitName(project);
            logger.Info($"Configured IFC length units='{resolvedLabel}' from Navis display units='{_linearUnits.DisplayLabel}' using base unit='{displayUnitLabel}' ({scaleMillimetersPerUnit.ToString("G17", CultureInfo.InvariantCulture)} mm per IFC unit).");
            return scaleMillimetersPerUnit;
        }

        /// <summary>
        /// Used when appending. Reads the existing project's first named length unit and resolves
        /// it through the IFC unit structure, then by its name through UnitUtils. Failing both, it
        /// assumes millimetres (1) with a warning; exceptions also give 1.
        /// </summary>
        private double ResolveProjectLengthUnitToMillimeters(IfcProject project, IfcExporterLog logger)
        {
            try
            {
                var lengthUnit = project.UnitsInContext?.Units
                    .OfType<IfcNamedUnit>()
                    .FirstOrDefault(unit => unit.UnitType == IfcUnitEnum.LENGTHUNIT);

                if (TryResolveIfcUnitToMillimeters(lengthUnit, out var resolvedScale))
                {
                    return resolvedScale;
                }

                var lengthUnitName = ResolveProjectLengthUnitName(project);
                if (UnitUtils.TryGetLinearToMillimeterFactor(lengthUnitName, out resolvedScale))
                {
                    logger.Warn($"Resolved IFC length units using fallback name '{lengthUnitName}'.");
                    return resolvedScale;
                }

                logger.Warn("Unable to resolve IFC project length units; assuming millimeters.");
            }
            catch (Exception ex)
            {
                logger.Warn($"Unable to read IFC project length units; assuming millimeters. {ex.GetType().Name}: {ex.Message}");
            }

            return 1d;
        }

        /// <summary>
        /// A blank name or any error gives Millimeters, which agrees with the fallback scale of 1
        /// used elsewhere.
        /// </summary>
        private static string ResolveProjectLengthUnitName(IfcProject project)
        {
            try
            {
                var lengthUnitName = project.UnitsInContext?.LengthUnitName ?? string.Empty;
                return string.IsNullOrWhiteSpace(lengthUnitName) ? "Millimeters" : lengthUnitName;
            }
            catch
            {
                return "Millimeters";
            }
        }

        /// <summary>
        /// Replaces the assignment's SI or conversion-based length unit with a new conversion-based
        /// unit. Its factor is millimetresPerUnit of the given SI base, and its dimensional
        /// exponents mark it as a pure length. The removed units are also deleted from the model,
        /// ignoring delete failures. Does nothing when the project has no unit assignment.
        /// </summary>
        private static void SetCustomConversionLengthUnit(
            IfcProject project,
            string unitLabel,
            double millimetersPerUnit,
            IfcSIUnitName baseSiUnitName,
            IfcSIPrefix? baseSiUnitPrefix)
        {
            var assignment = project.UnitsInContext;
            if (assignment == null)
            {
                return;
            }

            var existingSiUnit = assignment.Units
                .OfType<IfcSIUnit>()
                .FirstOrDefault(unit => unit.UnitType == IfcUnitEnum.LENGTHUNIT);
            if (existingSiUnit != null)
            {
                assignment.Units.Remove(existingSiUnit);
                try
                {
                    project.Model.Delete(existingSiUnit);
                }
                catch
                {
                }
            }

            var existingConversionUnit = assignment.Units
                .OfType<IfcConversionBasedUnit>()
                .FirstOrDefault(unit => unit.UnitType == IfcUnitEnum.LENGTHUNIT);
            if (existingConversionUnit != null)
            {
                assignment.Units.Remove(existingConversionUnit);
                try
                {
                    project.Model.Delete(existingConversionUnit);
                }
                catch
                {
                }
            }

            assignment.Units.Add(project.Model.Instances.New<IfcConversionBasedUnit>(unit =>
            {
                unit.UnitType = IfcUnitEnum.LENGTHUNIT;
                unit.Name = new IfcLabel(unitLabel);
                unit.ConversionFactor = project.Model.Instances.New<IfcMeasureWithUnit>(measure =>
                {
                    measure.ValueComponent = new IfcLengthMeasure(millimetersPerUnit);
                    measure.UnitComponent = project.Model.Instances.New<IfcSIUnit>(siUnit =>
                    {
                        siUnit.UnitType = IfcUnitEnum.LENGTHUNIT;
                        siUnit.Name = baseSiUnitName;
                        siUnit.Prefix = baseSiUnitPrefix;
                    });
                });
                unit.Dimensions = project.Model.Instances.New<IfcDimensionalExponents>(dimensions =>
                {
                    dimensions.LengthExponent = 1;
                    dimensions.MassExponent = 0;
                    dimensions.TimeExponent = 0;
                    dimensions.ElectricCurrentExponent = 0;
                    dimensions.ThermodynamicTemperatureExponent = 0;
                    dimensions.AmountOfSubstanceExponent = 0;
                    dimensions.LuminousIntensityExponent = 0;
                });
            }));
        }

        /// <summary>
        /// Dispatches on the kind of unit. SI and conversion-based units are resolved from their
        /// structure; other named units and anything else go through UnitUtils name lookups.
        /// Returns false with 0 when nothing resolves.
        /// </summary>
        private static bool TryResolveIfcUnitToMillimeters(IfcUnit? unit, out double millimetersPerUnit)
        {
            millimetersPerUnit = 0;
            if (unit == null)
            {
                return false;
            }

            if (unit is IfcSIUnit siUnit)
            {
                return TryResolveSiUnitToMillimeters(siUnit, out millimetersPerUnit);
            }

            if (unit is IfcConversionBasedUnit conversionUnit)
            {
                return TryResolveConversionBasedUnitToMillimeters(conversionUnit, out millimetersPerUnit);
            }

            if (unit is IfcNamedUnit namedUnit)
            {
                if (UnitUtils.TryGetLinearToMillimeterFactor(namedUnit.FullName, out millimetersPerUnit))
                {
                    return true;
                }

                return UnitUtils.TryGetLinearToMillimeterFactor(namedUnit.GetType().Name, out millimetersPerUnit);
            }

            return UnitUtils.TryGetLinearToMillimeterFactor(unit.ToString(), out millimetersPerUnit);
        }

        /// <summary>
        /// Only length units are accepted. A metre with a KILO, CENTI, MILLI or MICRO prefix scales
        /// by that prefix, so MILLI gives 1000 × 0.001 = 1 mm and KILO gives 1,000,000 mm. No
        /// prefix, and any other prefix, both count as plain metres, 1000 mm. Names other than
        /// metre go through a name lookup.
        /// </summary>
        private static bool TryResolveSiUnitToMillimeters(IfcSIUnit siUnit, out double millimetersPerUnit)
        {
            millimetersPerUnit = 0;
            if (siUnit.UnitType != IfcUnitEnum.LENGTHUNIT)
            {
                return false;
            }

            if (siUnit.Name != IfcSIUnitName.METRE)
            {
                return UnitUtils.TryGetLinearToMillimeterFactor(siUnit.Name.ToString(), out millimetersPerUnit);
            }

            double metersScale = siUnit.Prefix switch
            {
                IfcSIPrefix.KILO => 1000d,
                IfcSIPrefix.MILLI => 0.001d,
                IfcSIPrefix.CENTI => 0.01d,
                IfcSIPrefix.MICRO => 0.000001d,
                _ => 1d
            };

            millimetersPerUnit = 1000d * metersScale;
            return millimetersPerUnit > 0d;
        }

        /// <summary>
        /// Multiplies the conversion factor's value by the millimetre scale of its own unit,
        /// resolved through TryResolveIfcUnitToMillimeters. A value of 0.3048 with a metre
        /// component gives 304.8. If that fails or the result is not positive, the unit's name and
        /// then its full name are looked up.
        /// </summary>
        private static bool TryResolveConversionBasedUnitToMillimeters(IfcConversionBasedUnit conversionUnit, out double millimetersPerUnit)
        {
            millimetersPerUnit = 0;
            if (conversionUnit.UnitType != IfcUnitEnum.LENGTHUNIT)
            {
                return false;
            }

            var measure = conversionUnit.ConversionFactor;
            if (measure != null &&
                TryConvertIfcValueToDouble(measure.ValueComponent, out var measureValue) &&
                TryResolveIfcUnitToMillimeters(measure.UnitComponent, out var componentScale))
            {
                millimetersPerUnit = measureValue * componentScale;
                if (millimetersPerUnit > 0d)
                {
                    return true;
                }
            }

            if (UnitUtils.TryGetLinearToMillimeterFactor(conversionUnit.Name.ToString(), out millimetersPerUnit))
            {
                return true;
            }

            return UnitUtils.TryGetLinearToMillimeterFactor(conversionUnit.FullName, out millimetersPerUnit);
        }

        /// <summary>
        /// Parses the value's text with invariant culture first and current culture second. A null
        /// value gives false.
        /// </summary>
        private static bool TryConvertIfcValueToDouble(IfcValue? value, out double result)
        {
            result = 0;
            if (value == null)
            {
                return false;
            }

            var text = value.ToString();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result);
        }

        /// <summary>
        /// Adds a separate property source holding the selected parent's name and the item's
        /// preferred name, plus tree paths and the source model when the settings ask for them. In
        /// combined mode the candidate is the root item, so both names describe the selection root.
        /// </summary>
        private void AddContextProperties(IfcProductPayload payload, IfcSelectionItem selection, ModelItem candidate)
        {
            var properties = new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Context"] = new Dictionary<string, NavisPropertyValueRecord>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Selected Parent Name"] = NavisPropertyValueRecord.FromText(selection.DisplayName),
                    ["Navisworks Item Name"] = NavisPropertyValueRecord.FromText(IfcSelectionUtilities.GetPreferredName(candidate))
                }
            };

            if (_settings.IncludeNavisItemPathAsProperties)
            {
                properties["Context"]["Navisworks Item Path"] = NavisPropertyValueRecord.FromText(IfcSelectionUtilities.GetFullTreePath(candidate));
                properties["Context"]["Selected Parent Path"] = NavisPropertyValueRecord.FromText(selection.RootFullPath);
            }

            if (_settings.IncludeSourceModelName && !string.IsNullOrWhiteSpace(selection.SourceModelName))
            {
                properties["Context"]["Source Model"] = NavisPropertyValueRecord.FromText(selection.SourceModelName);
            }

            payload.PropertySources.Add(new PropertySource("C8Context", properties));
        }

        /// <summary>
        /// Groups the product's non-empty fragments by style name and picks the group with the most
        /// triangles, so red with 900 beats gray with 100; on a tie the first group wins because
        /// the sort is stable. One material per style name is created and cached, with a styled
        /// representation when a context exists. Every product gets its own association, whose
        /// GlobalId comes from the product key and style name.
        /// </summary>
        private void AttachProductMaterial(
            IfcStore model,
            IfcBuildingElementProxy product,
            IReadOnlyList<MeshFragmentPayload> fragments,
            IfcGeometricRepresentationContext? context,
            string stableKey,
            IDictionary<string, IfcMaterial> materialCache,
            IfcExporterLog logger)
        {
            var primaryFragment = fragments
                .Where(fragment => fragment != null && fragment.Mesh != null && fragment.Mesh.TriangleCount > 0)
                .GroupBy(fragment => BuildMaterialKey(fragment))
                .OrderByDescending(group => group.Sum(fragment => fragment.Mesh.TriangleCount))
                .Select(group => group.FirstOrDefault())
                .FirstOrDefault();

            if (primaryFragment == null)
            {
                return;
            }

            // Uses the same gray and opaque substitutions as the face sets, so the style name and
            // the cache key agree with what BuildMaterialKey grouped by.
            var sourceR = (float)(_settings.ExportColors ? primaryFragment.ColorR : 0.7450980392156863d);
            var sourceG = (float)(_settings.ExportColors ? primaryFragment.ColorG : 0.7450980392156863d);
            var sourceB = (float)(_settings.ExportColors ? primaryFragment.ColorB : 0.7450980392156863d);
            var transparency = _settings.ExportTransparency ? primaryFragment.Transparency : 0d;
            var styleKey = IFCTriangulationBuilder.BuildStyleName(sourceR, sourceG, sourceB, transparency);

            if (!materialCache.TryGetValue(styleKey, out var material))
            {
                material = model.Instances.New<IfcMaterial>();
                material.Name = new IfcLabel(styleKey);
                material.Description = new IfcText("DaldeLin IFC material generated from the Navisworks active appearance.");

                if (context != null)
                {
                    var surfaceStyle = IFCTriangulationBuilder.CreateSurfaceStyle(model, sourceR, sourceG, sourceB, transparency);
                    var styledItem = model.Instances.New<IfcStyledItem>();
                    styledItem.Name = new IfcLabel(styleKey);
                    styledItem.Styles.Add(surfaceStyle);

                    var styledRepresentation = model.Instances.New<IfcStyledRepresentation>();
                    styledRepresentation.ContextOfItems = context;
                    styledRepresentation.RepresentationIdentifier = new IfcLabel("Style");
                    styledRepresentation.RepresentationType = new IfcLabel("Material");
                    styledRepresentation.Items.Add(styledItem);

                    var materialRepresentation = model.Instances.New<IfcMaterialDefinitionRepresentation>();
                    materialRepresentation.Name = new IfcLabel(styleKey);
                    materialRepresentation.Description = new IfcText("Surface color and transparency for Revit and IFC viewers.");
                    materialRepresentation.RepresentedMaterial = material;
                    materialRepresentation.Representations.Add(styledRepresentation);
                }

                materialCache[styleKey] = material;
            }

            var association = model.Instances.New<IfcRelAssociatesMaterial>();
            association.GlobalId = CreateStableGlobalId(stableKey + "|material|" + styleKey);
            association.Name = new IfcLabel("TELMEREN Material Association");
            association.RelatingMaterial = material;
            association.RelatedObjects.Add(product);

            logger.Info(
                $"Material associated: product='{product.Name}', material='{styleKey}', " +
                $"RGB=({sourceR:F5},{sourceG:F5},{sourceB:F5}), transparency={transparency:F5}.");
        }

        /// <summary>
        /// Style name used only for grouping. It applies the same gray and opaque substitutions as
        /// AttachProductMaterial, so the winning group matches the material that is created.
        /// </summary>
        private string BuildMaterialKey(MeshFragmentPayload fragment)
        {
            var color = _settings.ExportColors
                ? new { R = fragment.ColorR, G = fragment.ColorG, B = fragment.ColorB }
                : new { R = 0.7450980392156863d, G = 0.7450980392156863d, B = 0.7450980392156863d };

            var transparency = _settings.ExportTransparency ? fragment.Transparency : 0d;
            return IFCTriangulationBuilder.BuildStyleName(color.R, color.G, color.B, transparency);
        }

        /// <summary>
        /// Writes one property set per property source and relates it to the product. Each property
        /// becomes a single value named after its category and property. Empty names, empty values
        /// and Element Context.Type are skipped, and clashing names get a numbered suffix. A set
        /// with no written properties is not related. Returns the number of related sets; with
        /// ExportProperties off it returns 0 at once.
        /// </summary>
        private int AttachProperties(
            IfcStore model,
            IfcBuildingElementProxy product,
            IfcProductPayload payload,
            string stableKey,
            IfcExporterLog logger)
        {
            if (!_settings.ExportProperties)
            {
                return 0;
            }

            var attached = 0;
            var usedSourcePsetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in payload.PropertySources)
            {
                var propertySet = model.Instances.New<IfcPropertySet>();
                propertySet.GlobalId = CreateStableGlobalId(stableKey + "|pset|" + source.SourceKey);
                var sourceName = CreateSourcePropertySetName(usedSourcePsetNames, source.SourceKey);
                propertySet.Name = new IfcLabel(sourceName);
                var written = 0;
                var skipped = 0;
                var uniquePropertyNames = 0;

                foreach (var category in source.Properties)
                {
                    foreach (var property in category.Value)
                    {
                        var propertyName = (property.Key ?? string.Empty).Trim();
                        var name = BuildReadablePropertyName(category.Key, propertyName);
                        var valueRecord = property.Value;
                        var rawValue = GetPropertyDisplayText(valueRecord).Trim();
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            skipped++;
                            logger.Info($"Property skip: product='{payload.Name}', label={product.EntityLabel}, pset='{sourceName}', reason='Empty property name'.");
                            continue;
                        }

                        if (ShouldSkipProperty(category.Key, propertyName, rawValue, out var skipReason))
                        {
                            skipped++;
                            logger.Info($"Property skip: product='{payload.Name}', label={product.EntityLabel}, pset='{sourceName}', property='{name}', reason='{skipReason}'.");
                            continue;
                        }

                        var singleValue = model.Instances.New<IfcPropertySingleValue>();
                        // uniquePropertyNames counts the properties written so far, so it is the
                        // starting number for any clash suffix; see CreateUniquePropertyName.
                        singleValue.Name = new IfcIdentifier(CreateUniquePropertyName(propertySet, name, uniquePropertyNames++));
                        singleValue.NominalValue = ConvertPropertyValue(valueRecord);
                        propertySet.HasProperties.Add(singleValue);
                        written++;
                    }
                }

                if (propertySet.HasProperties.Count == 0)
                {
                    logger.Info($"Property set skip: product='{payload.Name}', label={product.EntityLabel}, pset='{sourceName}', written=0, skipped={skipped}.");
                    continue;
                }

                var relation = model.Instances.New<IfcRelDefinesByProperties>();
                relation.GlobalId = CreateStableGlobalId(stableKey + "|relpset|" + source.SourceKey);
                relation.RelatingPropertyDefinition = propertySet;
                relation.RelatedObjects.Add(product);
                attached++;
                logger.Info(
                    $"Property set attached: product='{payload.Name}', label={product.EntityLabel}, " +
                    $"pset='{sourceName}', written={written}, skipped={skipped}, " +
                    $"relationLabel={relation.EntityLabel}.");
            }

            logger.Info($"Attached {attached} property sets to '{payload.Name}'.");
            return attached;
        }

        /// <summary>
        /// Reopens the saved file read-only and logs counts of proxies, property relations,
        /// property sets and values, shape items, styled items and materials. For each shape item
        /// it finds the styled items that point at it, records items with no style or with a styled
        /// item holding other than one style, and collects the distinct RGB and transparency
        /// values. It only logs; a failure to open reaches Export's catch.
        /// </summary>
        private static void ValidateExportedIfc(string ifcPath, IfcExporterLog logger)
        {
            XbimInitializer.EnsureInitialized();
            using var model = IfcStore.Open(ifcPath, accessMode: Xbim.IO.XbimDBAccess.Read);

            var products = model.Instances.OfType<Xbim.Ifc4.SharedBldgElements.IfcBuildingElementProxy>().ToList();
            var relProperties = model.Instances.OfType<IfcRelDefinesByProperties>().ToList();
            var propertySets = model.Instances.OfType<IfcPropertySet>().ToList();
            var propertySingleValues = model.Instances.OfType<IfcPropertySingleValue>().ToList();
            var styledItems = model.Instances.OfType<IfcStyledItem>().ToList();
            var materials = model.Instances.OfType<IfcMaterial>().ToList();
            var materialAssociations = model.Instances.OfType<IfcRelAssociatesMaterial>().ToList();
            var materialDefinitions = model.Instances.OfType<IfcMaterialDefinitionRepresentation>().ToList();

            var representationItems = new List<IIfcRepresentationItem>();
            var productsWithoutProperties = new List<string>();
            var geometryItemsWithoutStyles = new List<string>();
            var geometryItemsWithMultipleStyles = new List<string>();

            var rgbValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var transparencyValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var product in products)
            {
                var hasProperties = relProperties.Any(rel => rel.RelatedObjects.OfType<IfcObjectDefinition>().Any(obj => obj.EntityLabel == product.EntityLabel));
                if (!hasProperties)
                {
                    productsWithoutProperties.Add($"{product.EntityLabel}:{product.Name}");
                }

                var productShape = product.Representation;
                if (productShape == null)
                {
                    continue;
                }

                var shapeRepresentations = productShape.Representations?.OfType<IfcShapeRepresentation>() ?? Enumerable.Empty<IfcShapeRepresentation>();

                foreach (var rep in shapeRepresentations)
                {
                    foreach (var item in rep.Items.OfType<IIfcRepresentationItem>())
                    {
                        representationItems.Add(item);
                        var itemStyles = styledItems.Where(styledItem =>
                            styledItem.Item != null && styledItem.Item.EntityLabel == item.EntityLabel).ToList();

                        if (itemStyles.Count == 0)
                        {
                            geometryItemsWithoutStyles.Add($"{product.EntityLabel}:{product.Name}:item{item.EntityLabel}");
                            continue;
                        }

                        // Counts as ambiguous when any styled item for this geometry holds zero
                        // styles or several.
                        if (itemStyles.Any(styledItem => styledItem.Styles.Count != 1))
                        {
                            geometryItemsWithMultipleStyles.Add($"{product.EntityLabel}:{product.Name}:item{item.EntityLabel}");
                        }

                        foreach (var styledItem in itemStyles)
                        {
                            foreach (var surface in styledItem.Styles.OfType<IfcSurfaceStyle>())
                            {
                                foreach (var render in surface.Styles.OfType<IfcSurfaceStyleRendering>())
                                {
                                    var color = render.SurfaceColour;
                                    if (color != null)
                                    {
                                        rgbValues.Add($"{color.Red:F5},{color.Green:F5},{color.Blue:F5}");
                                    }

                                    transparencyValues.Add(render.Transparency.HasValue
                                        ? ((double)render.Transparency.Value).ToString("F5", CultureInfo.InvariantCulture)
                                        : "null");
                                }
                            }

                            foreach (var assignment in styledItem.Styles.OfType<IfcPresentationStyleAssignment>())
                            {
                                foreach (var surface in assignment.Styles.OfType<IfcSurfaceStyle>())
                                {
                                    foreach (var render in surface.Styles.OfType<IfcSurfaceStyleRendering>())
                                    {
                                        var color = render.SurfaceColour;
                                        if (color != null)
                                        {
                                            rgbValues.Add($"{color.Red:F5},{color.Green:F5},{color.Blue:F5}");
                                        }

                                        transparencyValues.Add(render.Transparency.HasValue
                                            ? ((double)render.Transparency.Value).ToString("F5", CultureInfo.InvariantCulture)
                                            : "null");
                                    }
                                }
                            }
                        }
                    }
                }
            }

            logger.Info(
                "xBIM validation summary: " +
                $"products={products.Count}, " +
                $"productsWithRepresentations={products.Count(p => p.Representation != null)}, " +
                $"productsWithRelDefinesByProperties={products.Count - productsWithoutProperties.Count}, " +
                $"propertySets={propertySets.Count}, " +
                $"individualProperties={propertySingleValues.Count}, " +
                $"representationItems={representationItems.Count}, " +
                $"styledItems={styledItems.Count}, " +
                $"representationItemsWithStyle={representationItems.Count - geometryItemsWithoutStyles.Count}, " +
                $"representationItemsWithSingleStyle={representationItems.Count - geometryItemsWithoutStyles.Count - geometryItemsWithMultipleStyles.Count}, " +
                $"materials={materials.Count}, materialAssociations={materialAssociations.Count}, " +
                $"materialDefinitions={materialDefinitions.Count}.");

            logger.Info("xBIM validation RGB values: " + (rgbValues.Count > 0 ? string.Join(" | ", rgbValues) : "none"));
            logger.Info("xBIM validation transparency values: " + (transparencyValues.Count > 0 ? string.Join(" | ", transparencyValues) : "none"));
            logger.Info("xBIM validation products missing properties: " + (productsWithoutProperties.Count > 0 ? string.Join(" | ", productsWithoutProperties) : "none"));
            logger.Info("xBIM validation geometry items missing styles: " + (geometryItemsWithoutStyles.Count > 0 ? string.Join(" | ", geometryItemsWithoutStyles) : "none"));
            logger.Info("xBIM validation geometry items with ambiguous styles: " + (geometryItemsWithMultipleStyles.Count > 0 ? string.Join(" | ", geometryItemsWithMultipleStyles) : "none"));
        }

        /// <summary>
        /// Returns baseName when the set has no property of that name; otherwise it appends a
        /// number that starts one above ordinal and rises until the name is free. The fourth
        /// written property (ordinal 3), named Width while Width exists, becomes Width (4), or
        /// Width (5) if that is taken too. Names compare case-insensitively, and the set is
        /// rescanned on every try.
        /// </summary>
        private static string CreateUniquePropertyName(IfcPropertySet propertySet, string baseName, int ordinal)
        {
            string candidate = baseName;
            var counter = Math.Max(ordinal, 0);
            while (propertySet.HasProperties.OfType<IfcPropertySingleValue>().Any(p => string.Equals(p.Name.ToString(), candidate, StringComparison.OrdinalIgnoreCase)))
            {
                counter++;
                candidate = baseName + " (" + counter.ToString(CultureInfo.InvariantCulture) + ")";
            }

            return candidate;
        }

        private static IfcValue ConvertPropertyValue(NavisPropertyValueRecord valueRecord)
        {
            return IFCPropertyAttacher.CreateNominalValue(valueRecord);
        }

        /// <summary>
        /// Prefers the record's display text. Otherwise the text depends on the kind: Yes or No for
        /// booleans, invariant digits for integers, G17 for real and measure kinds, round-trip O
        /// for dates, and empty for an unset date or any other kind. An empty result makes
        /// ShouldSkipProperty drop the property.
        /// </summary>
        private static string GetPropertyDisplayText(NavisPropertyValueRecord? valueRecord)
        {
            if (valueRecord == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(valueRecord.DisplayValue))
            {
                return valueRecord.DisplayValue;
            }

            return valueRecord.Kind switch
            {
                NavisPropertyValueKind.Boolean => valueRecord.BooleanValue ? "Yes" : "No",
                NavisPropertyValueKind.Integer => valueRecord.IntegerValue.ToString(CultureInfo.InvariantCulture),
                NavisPropertyValueKind.Real or NavisPropertyValueKind.Length or NavisPropertyValueKind.Area or NavisPropertyValueKind.Volume
                    => valueRecord.NumericValue.ToString("G17", CultureInfo.InvariantCulture),
                NavisPropertyValueKind.DateTime => valueRecord.DateTimeValue != default
                    ? valueRecord.DateTimeValue.ToString("O", CultureInfo.InvariantCulture)
                    : string.Empty,
                _ => string.Empty
            };
        }

        private static bool ShouldSkipProperty(string categoryName, string propertyName, string rawValue, out string reason)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                reason = "Empty value";
                return true;
            }

            if (string.Equals(categoryName, "Element Context", StringComparison.OrdinalIgnoreCase)
                && string.Equals(propertyName, "Type", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Excluded Element Context.Type property";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns the base name the first time, then Name (2), Name (3) and so on for later
        /// sources of the same product that share that base name.
        /// </summary>
        private static string CreateSourcePropertySetName(ISet<string> usedNames, string sourceKey)
        {
            var baseName = IFCPropertyAttacher.BuildSourcePropertySetName(sourceKey);
            if (usedNames.Add(baseName))
            {
                return baseName;
            }

            var counter = 2;
            var candidate = baseName + " (" + counter.ToString(CultureInfo.InvariantCulture) + ")";
            while (!usedNames.Add(candidate))
            {
                counter++;
                candidate = baseName + " (" + counter.ToString(CultureInfo.InvariantCulture) + ")";
            }

            return candidate;
        }

        private static string BuildReadablePropertyName(string categoryName, string propertyName)
        {
            return IFCPropertyAttacher.BuildReadablePropertyPath(categoryName, propertyName);
        }

        /// <summary>
        /// The same text always gives the same id. The 16 MD5 bytes become a GUID written in the
        /// 22-character IFC form. Exporting the same selection to the same keys therefore
        /// reproduces the ids.
        /// </summary>
        private static string CreateStableGlobalId(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            using var md5 = MD5.Create();
            var hash = md5.ComputeHash(bytes);
            return IfcGloballyUniqueId.ConvertToBase64(new Guid(hash));
        }

        /// <summary>
        /// Returns the first key whose GlobalId is not yet in usedGlobalIds and records that id:
        /// the base key itself, then base|append|2, base|append|3 and so on. A null base counts as
        /// empty.
        /// </summary>
        private static string CreateUniqueStableKey(string baseKey, ISet<string> usedGlobalIds)
        {
            var candidate = baseKey ?? string.Empty;
            var attempt = 2;
            while (!usedGlobalIds.Add(CreateStableGlobalId(candidate)))
            {
                candidate = (baseKey ?? string.Empty) + "|append|" + attempt.ToString(CultureInfo.InvariantCulture);
                attempt++;
            }

            return candidate;
        }

        private static string GetGlobalId(IIfcRoot? root)
        {
            if (root == null)
            {
                return string.Empty;
            }

            return root.GlobalId.ToString();
        }

        /// <summary>
        /// Builds a new map, copying primary first and then secondary, so primary keeps the plain
        /// names on a clash. Neither input dictionary is modified.
        /// </summary>
        private static Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> MergePropertyMaps(
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> primary,
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>? secondary)
        {
            var merged = new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
            MergePropertyMapInto(merged, primary);
            MergePropertyMapInto(merged, secondary);
            return merged;
        }

        private static void MergePropertyMapInto(
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> destination,
            Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>? source)
        {
            if (source == null)
            {
                return;
            }

            foreach (var category in source)
            {
                if (!destination.TryGetValue(category.Key, out var categoryMap))
                {
                    categoryMap = new Dictionary<string, NavisPropertyValueRecord>(StringComparer.OrdinalIgnoreCase);
                    destination[category.Key] = categoryMap;
                }

                foreach (var property in category.Value)
                {
                    AddUniqueDetailedProperty(categoryMap, property.Key, property.Value);
                }
            }
        }

        /// <summary>
        /// Adds one property under its trimmed name, or Unnamed Property if the name is blank. A
        /// meaningful value replaces an empty one, an empty value never replaces a meaningful one,
        /// and an equal value is dropped. A different value goes to the first free Name (n) from 2,
        /// unless an equal value already sits there. Width=10 then Width=12 gives Width and Width
        /// (2), and a further Width=12 is dropped.
        /// </summary>
        private static void AddUniqueDetailedProperty(
            Dictionary<string, NavisPropertyValueRecord> propertyMap,
            string baseName,
            NavisPropertyValueRecord value)
        {
            var normalizedBaseName = string.IsNullOrWhiteSpace(baseName) ? "Unnamed Property" : baseName.Trim();
            if (!propertyMap.TryGetValue(normalizedBaseName, out var existing))
            {
                propertyMap[normalizedBaseName] = value;
                return;
            }

            var existingHasValue = HasMeaningfulDisplayValue(existing);
            var incomingHasValue = HasMeaningfulDisplayValue(value);

            if (!existingHasValue && incomingHasValue)
            {
                propertyMap[normalizedBaseName] = value;
                return;
            }

            if (existingHasValue && !incomingHasValue)
            {
                return;
            }

            if (DetailedPropertyEquals(existing, value))
            {
                return;
            }

            var counter = 2;
            var candidate = normalizedBaseName + " (" + counter.ToString(CultureInfo.InvariantCulture) + ")";
            while (propertyMap.TryGetValue(candidate, out existing))
            {
                if (DetailedPropertyEquals(existing, value))
                {
                    return;
                }

                counter++;
                candidate = normalizedBaseName + " (" + counter.ToString(CultureInfo.InvariantCulture) + ")";
            }

            propertyMap[candidate] = value;
        }

        /// <summary>
        /// Equality compares the kind and the display text, ignoring case; a null on either side is
        /// never equal.
        /// </summary>
        private static bool DetailedPropertyEquals(NavisPropertyValueRecord? left, NavisPropertyValueRecord? right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return left.Kind == right.Kind &&
                string.Equals(left.DisplayValue ?? string.Empty, right.DisplayValue ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasMeaningfulDisplayValue(NavisPropertyValueRecord? value)
        {
            return !string.IsNullOrWhiteSpace(value?.DisplayValue);
        }

        /// <summary>
        /// Everything Export needs to write one product. The stable key drives the ids, and the
        /// fragments hold millimetre meshes with their colors. The property sources become property
        /// sets in list order.
        /// </summary>
        private sealed class IfcProductPayload
        {
            public string StableKey { get; set; } = string.Empty;
            public string ParentKey { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public string ObjectType { get; set; } = string.Empty;
            public List<MeshFragmentPayload> MeshFragments { get; } = new List<MeshFragmentPayload>();
            public List<PropertySource> PropertySources { get; } = new List<PropertySource>();
        }

        private sealed class IfcInstanceResolutionStats
        {
            public int SelectedRoots { get; set; }
            public int GeometryBearingDescendants { get; set; }
            public int AcceptedInstancePaths { get; set; }
            public int RejectedAlternateInstancePaths { get; set; }
            public int PayloadsCreated { get; set; }
        }

        /// <summary>
        /// Mesh holds millimetre coordinates, shifted by the export origin unless model coordinates
        /// are preserved. Colors are 0..1, and transparency runs from 0 (opaque) to 1 (fully
        /// clear).
        /// </summary>
        private sealed class MeshFragmentPayload
        {
            public DMesh3 Mesh { get; set; } = new DMesh3(true, false, false, false);
            public double ColorR { get; set; }
            public double ColorG { get; set; }
            public double ColorB { get; set; }
            public double Transparency { get; set; }
        }

        /// <summary>
        /// A named group of category-to-property maps. SourceKey feeds the property set's name and
        /// GlobalId, and null inputs become empty values.
        /// </summary>
        private sealed class PropertySource
        {
            public PropertySource(string sourceKey, Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> properties)
            {
                SourceKey = sourceKey ?? string.Empty;
                Properties = properties ?? new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
            }

            public string SourceKey { get; }
            public Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> Properties { get; }
        }
    }
}

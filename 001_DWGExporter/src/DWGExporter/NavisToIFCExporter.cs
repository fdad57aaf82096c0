/*
 * Writes clipped Navisworks submeshes to an IFC file with xBIM, nesting each mesh under spatial
 * zones built from its tree path. The first pass splits every TreePath and creates one
 * IfcSpatialZone per distinct path prefix, caching each zone by its joined prefix. The second pass
 * copies each mesh and clips it to the box. It then wraps the result in its own zone under the
 * cached parent and adds tessellated geometry, optional color and transparency styling, and an
 * optional property set from NavisProperties. All entities are created inside one transaction,
 * which is committed before the save, and a save failure is shown in a message box instead of
 * being thrown.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using DWGExporter;
using g4;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Common.Step21;
using Xbim.IO.Memory;
using Xbim.Ifc4.MeasureResource;
using static DWGExporter.NavisToIFCExporter;
using Application = Autodesk.Navisworks.Api.Application;
using Xbim.IO;
using System.Diagnostics;
using Point3D = Autodesk.Navisworks.Api.Point3D;
using Exception = System.Exception;
using Object = System.Object;
using System.Windows.Interop;
#nullable enable

namespace DWGExporter
{
    [SuppressMessage("Usage", "WPF0013:Code analyzers detected deprecated API usage.", Justification = "Handled in auto gen")]
    public class NavisToIFCExporter
    {
        /// <summary>
        /// The box is given by its min and max corners plus rotations in degrees. A null or empty
        /// list returns at once, and no file or folder is created.
        /// </summary>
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
            if (submeshes == null || submeshes.Count == 0)
                return;

            // The full path gives a bare file name its working-directory folder, not an empty one.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ifcPath)));
            XbimInitializer.EnsureInitialized();

            // Recorded by xBIM as the application and editor that authored the model.
            var credentials = new Xbim.IO.XbimEditorCredentials
            {
                ApplicationDevelopersName = "Jordan Ellery",
                ApplicationFullName = "DWGExporter",
                ApplicationIdentifier = "DWGExporter",
                ApplicationVersion = "1.0",
                EditorsFamilyName = "Ellery",
                EditorsGivenName = "Jordan",
                EditorsOrganisationName = "DaldeLin"
            };

            // The store uses the IFC4x1 schema and is held in memory until SaveAs writes it out.
            XbimSchemaVersion schema = XbimSchemaVersion.Ifc4x1;

            Xbim.Ifc.IfcStore IFCStore;

            try
            {
                IFCStore = Xbim.Ifc.IfcStore.Create(
                    credentials,
                    schema,
                    Xbim.IO.XbimStoreType.InMemoryModel);
            }
            catch (Exception)
            {
                throw;
            }

            // The store is disposed only after the save attempt, and the transaction wraps every
            // entity creation below.
            using (IFCStore)
            using (Xbim.Common.ITransaction tx = IFCStore.BeginTransaction("Create IFC"))
            {
                Xbim.Ifc4.Kernel.IfcProject ifcProject = IFCStore.Instances.New<Xbim.Ifc4.Kernel.IfcProject>();
                ifcProject.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                ifcProject.Name = Path.GetFileName(ifcPath);
                // Names the project after the output file and sets its units through xBIM's UK SI
                // preset.
                ifcProject.Initialize(ProjectUnits.SIUnitsUK);

                // Shared by both passes, keyed by the "/"-joined path prefix, so the second pass
                // finds each parent zone the first pass made.
                Dictionary<string, Xbim.Ifc4.ProductExtension.IfcSpatialZone> zoneCache = new Dictionary<string, Xbim.Ifc4.ProductExtension.IfcSpatialZone>();

                foreach (SubmeshWithProperties sub in submeshes)
                {
                    // Splits only on a "/" with non-space characters on both sides. Example: "Site
                    // / Area/Level 1/Wall" gives ["Site / Area", "Level 1", "Wall"], and a
                    // trailing "/" is removed first.
                    string[] pathParts = System.Text.RegularExpressions.Regex
                        .Split(sub.TreePath?.TrimEnd('/') ?? "", @"(?<=\S)/(?=\S)")
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .ToArray();

                    string accumulated = "";
                    Xbim.Ifc4.Kernel.IfcObjectDefinition parent = ifcProject;

                    // Build space hierarchy (EXCLUDING the last element - that's the mesh name)
                    for (int i = 0; i < pathParts.Length - 1; i++)
                    {
                        // The key uses the same "/" join as the parent lookup in the second pass,
                        // so both passes produce identical strings for the same prefix.
                        accumulated = i == 0 ? pathParts[0] : accumulated + "/" + pathParts[i];

                        // Submeshes that share a path prefix share its zones, so "Site/Level 1/A"
                        // and "Site/Level 1/B" create Site and Level 1 only once.
                        if (!zoneCache.ContainsKey(accumulated))
                        {
                            var zone = IFCStore.Instances.New<Xbim.Ifc4.ProductExtension.IfcSpatialZone>();
                            zone.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                            zone.Name = pathParts[i];
                            zone.PredefinedType = Xbim.Ifc4.Interfaces.IfcSpatialZoneTypeEnum.USERDEFINED;

                            var rel = IFCStore.Instances.New<Xbim.Ifc4.Kernel.IfcRelAggregates>();
                            rel.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                            rel.RelatingObject = parent;
                            rel.RelatedObjects.Add(zone);

                            zoneCache[accumulated] = zone;
                        }

                        // Each new zone is aggregated under the previous level, starting from the
                        // project.
                        parent = zoneCache[accumulated];
                    }
                }

                // Rotations below 1e-6 degrees on every axis select the cheaper axis-aligned clip.
                bool noRotation =
                    Math.Abs(rxDeg) < 1e-6 &&
                    Math.Abs(ryDeg) < 1e-6 &&
                    Math.Abs(rzDeg) < 1e-6;

                foreach (SubmeshWithProperties s in submeshes)
                {
                    string[] pathParts = Regex
                        .Split(s.TreePath?.TrimEnd('/') ?? "", @"(?<=\S)/(?=\S)")
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToArray();


                    // Falls back to "Item" only when the path yields no segments.
                    string meshName = pathParts.LastOrDefault() ?? "Item";

                    if (s.Mesh.TriangleCount == 0)
                        continue;

                    // Clipping works on a new DMesh3 built from the source, not on s.Mesh itself.
                    DMesh3 working = new DMesh3(s.Mesh, false, true, true, true);

                    working = noRotation
                        ? IFCGeometryClipping.ClipBoxAxisAligned_Debug(working, boxMin, boxMax, _ => { })
                        : IFCGeometryClipping.ClipBoxOriented_Debug(working, boxMin, boxMax, rxDeg, ryDeg, rzDeg, _ => { });

                    // A mesh lying wholly outside the box gets no zone. Its ancestor zones from
                    // the first pass still remain in the model.
                    if (working.TriangleCount == 0)
                        continue;

                    // A path of at most one segment has no parent zone, so the mesh hangs under
                    // the project.
                    string parentFullPath = pathParts.Length>1 ? string.Join("/", pathParts.Take(pathParts.Length - 1)) : "";

                    // The lookup cannot miss, because the first pass added every prefix of every
                    // submesh, including submeshes skipped here.
                    Xbim.Ifc4.Kernel.IfcObjectDefinition parentZone = pathParts.Length > 1 ? zoneCache[parentFullPath] : ifcProject;


                    // Each surviving mesh gets its own zone named after its last path segment. Two
                    // submeshes with the same path produce two zones with the same name.
                    Xbim.Ifc4.ProductExtension.IfcSpatialZone meshZone =
                        IFCStore.Instances.New<Xbim.Ifc4.ProductExtension.IfcSpatialZone>();

                    meshZone.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                    meshZone.Name = meshName;
                    meshZone.PredefinedType = Xbim.Ifc4.Interfaces.IfcSpatialZoneTypeEnum.USERDEFINED;

                    Xbim.Ifc4.Kernel.IfcRelAggregates parentRel =
                        IFCStore.Instances.New<Xbim.Ifc4.Kernel.IfcRelAggregates>();

                    parentRel.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                    parentRel.RelatingObject = parentZone;
                    parentRel.RelatedObjects.Add(meshZone);

                    Xbim.Ifc4.GeometricModelResource.IfcTriangulatedFaceSet faceSet =
                        IFCTriangulationBuilder.BuildIfcTriangulatedFaceSet(
                            IFCStore,
                            working,
                            _ => { });

                    // Color is attached whenever either option is set. With only transparency
                    // enabled, the color is white with the computed alpha.
                    if (options.ExportColors || options.ExportTransparency)
                    {
                        // Alpha is the complement of transparency: a Transparency of 0.25 gives an
                        // alpha of 0.75.
                        float alpha = options.ExportTransparency ? (1f - s.Transparency) : 1f;

                        float r = options.ExportColors ? s.ColorR : 1f;
                        float g = options.ExportColors ? s.ColorG : 1f;
                        float b = options.ExportColors ? s.ColorB : 1f;

                        IFCTriangulationBuilder.AttachColorToFaceSet(
                            IFCStore,
                            faceSet,
                            r,
                            g,
                            b,
                            alpha,
                            _ => { });
                    }

                    Xbim.Ifc4.RepresentationResource.IfcShapeRepresentation shapeRep =
                        IFCStore.Instances.New<Xbim.Ifc4.RepresentationResource.IfcShapeRepresentation>();

                    shapeRep.RepresentationIdentifier = "Mesh";
                    shapeRep.RepresentationType = "Tessellation";
                    shapeRep.Items.Add(faceSet);

                    // Transparency is also carried through a separate styled item on the same face
                    // set, in addition to the alpha passed above.
                    if (options.ExportTransparency)
                    {
                        var styleRendering = IFCStore.Instances
                            .New<Xbim.Ifc4.PresentationAppearanceResource.IfcSurfaceStyleRendering>();

                        // Stores the raw transparency value here, not the alpha, so 0.25 stays
                        // 0.25.
                        styleRendering.Transparency = (double)s.Transparency;

                        var surfaceStyle = IFCStore.Instances
                            .New<Xbim.Ifc4.PresentationAppearanceResource.IfcSurfaceStyle>();

                        surfaceStyle.Name = "MaterialStyle";
                        surfaceStyle.Styles.Add(styleRendering);

                        var presentationStyle = IFCStore.Instances
                            .New<Xbim.Ifc4.PresentationAppearanceResource.IfcPresentationStyleAssignment>();

                        presentationStyle.Styles.Add(surfaceStyle);

                        var styledItem = IFCStore.Instances
                            .New<Xbim.Ifc4.PresentationAppearanceResource.IfcStyledItem>();

                        styledItem.Item = faceSet;
                        styledItem.Styles.Add(presentationStyle);
                    }


                    // Links the geometry to the zone. Without this the face set would exist in the
                    // file but belong to no product.
                    Xbim.Ifc4.RepresentationResource.IfcProductDefinitionShape prodShape =
                        IFCStore.Instances.New<Xbim.Ifc4.RepresentationResource.IfcProductDefinitionShape>();

                    prodShape.Representations.Add(shapeRep);
                    meshZone.Representation = prodShape;

                    if (options.ExportProperties)
                    {
                        Xbim.Ifc4.Kernel.IfcPropertySet pset =
                            IFCStore.Instances.New<Xbim.Ifc4.Kernel.IfcPropertySet>();

                        pset.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                        // The set name comes from IFCPropertyAttacher from a fixed source label.
                        pset.Name = IFCPropertyAttacher.BuildSourcePropertySetName("DaldeLin");

                        // Names must be unique across all categories of one zone, so a second
                        // "Element/Id" becomes "Element/Id (2)" if the path builder joins them
                        // that way. The set is recreated for each zone.
                        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        foreach (KeyValuePair<string, Dictionary<string, string>> catKvp in s.NavisProperties)
                        {
                            foreach (KeyValuePair<string, string> propKvp in catKvp.Value)
                            {
                                string fullName =
                                    IFCPropertyAttacher.BuildReadablePropertyPath(catKvp.Key, propKvp.Key);

                                // Properties whose combined name is blank are skipped entirely.
                                if (string.IsNullOrWhiteSpace(fullName))
                                    continue;

                                string uniqueName = fullName;
                                int idx = 2;
                                while (!usedNames.Add(uniqueName))
                                {
                                    uniqueName = fullName + " (" + idx + ")";
                                    idx++;
                                }

                                Xbim.Ifc4.PropertyResource.IfcPropertySingleValue prop =
                                    IFCStore.Instances.New<Xbim.Ifc4.PropertyResource.IfcPropertySingleValue>();

                                prop.Name = new Xbim.Ifc4.MeasureResource.IfcIdentifier(uniqueName);
                                // The string value is converted to an IFC nominal value by
                                // IFCPropertyAttacher.
                                prop.NominalValue =
                                    IFCPropertyAttacher.CreateNominalValue(propKvp.Value);

                                pset.HasProperties.Add(prop);
                            }
                        }

                        // An empty set is never related to the zone, so it is removed from the
                        // model.
                        if (pset.HasProperties.Count == 0)
                            IFCStore.Delete(pset);
                        else
                        {
                            Xbim.Ifc4.Kernel.IfcRelDefinesByProperties rel =
                                IFCStore.Instances.New<Xbim.Ifc4.Kernel.IfcRelDefinesByProperties>();

                            rel.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                            rel.RelatingPropertyDefinition = pset;
                            rel.RelatedObjects.Add(meshZone);
                        }
                    }
                }

                // Committed before the save so that the file contains every entity created above.
                tx.Commit();

                try
                {
                    // On failure the method shows the exception in a message box and returns
                    // normally, so callers are not told through an exception.
                    IFCStore.SaveAs(ifcPath, Xbim.IO.StorageType.Ifc);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "IFC Save failed:\n" + ex.GetType().Name + ": " + ex.Message + "\n\n" + ex.StackTrace,
                        "Export Error",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }
    }
}

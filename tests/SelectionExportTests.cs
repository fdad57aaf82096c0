/*
 * Tests the section-box export path and its parts. The main test reads the section box in
 * millimetres and collects the visible leaf items that cross it. It merges each item's COM paths
 * into one mesh, clips that mesh to the box unless it is already inside, and appends it to a
 * ChunkedSelectionExport. The IFC part that this writes is then checked. Smaller tests cover the
 * clipper on single triangles, leaf collection under hidden geometry, fragment colours, properties
 * of items with equal paths, and colour parsed from property text. SelectionExportSteps runs
 * MainClass's steps through reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using CustomTabSample;
using g4;
using Newtonsoft.Json.Linq;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xbim.IO;
using Xunit;
using Steps = Tests.SelectionExportSteps;

namespace Tests
{
    public class SelectionExportTests
    {
        [Fact]
        public void IfcPartHoldsInsideItemsWholeTheCrossingWallCutAtTheBoxAndNothingOutside()
        {
            Document doc = TestSupport.OpenScene("plant.json");
            var main = new MainClass();
            double[] b = Steps.SectionBoundsInMm(main, doc);
            // The collection walks the tree depth-first with children in their own order, which
            // gives this item order.
            List<ModelItem> items = Steps.CollectSectionLeaves(main, doc, b);
            Assert.Equal(new[] { "Wall 1", "Column 1", "Slab 1" }, items.Select(item => item.DisplayName));

            // ExportSelectionToIfc from here on, with IFC alone requested (no NWC or NWD path) and
            // the path a save dialog would give.
            ExportOptions options = ExportSettings.SlicerToolOptions;
            options.ExportProperties = options.ExportColors = options.ExportTransparency = true;
            string target = Path.Combine(TestSupport.DataRoot, "ifc-" + Guid.NewGuid().ToString("N"), "Plant.ifc");
            // Forces the .ifc extension on the dialog's path; here that leaves the same path as
            // target.
            string ifcOutputPath = Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target) + ".ifc");
            var dumper = new NavisPropertiesDumper();
            IReadOnlyList<string> parts;
            object export = Steps.New("ChunkedSelectionExport", new NavisToIFCExporter(), options, "Plant", ifcOutputPath, null, null, null, null);
            using ((IDisposable)export)
            {
                foreach (ModelItem item in items)
                {
                    var itemMesh = new DMesh3(true, false, false, false);
                    // All of an item's exact COM paths are merged into one mesh in world
                    // millimetres, keeping only fragments near the box.
                    foreach (InwOaPath3 path in (List<InwOaPath3>)Steps.Call(main, "GetExactComPaths", item))
                        DWGExporter.MeshEditor.AppendMesh(itemMesh, Steps.BuildSubmeshFromPath(main, path, b));
                    // A mesh already inside the box is passed on untouched. Only meshes that cross
                    // a box face are clipped.
                    DMesh3 clipped = MeshClipperManual.IsFullyContainedInAabb(itemMesh, b[0], b[1], b[2], b[3], b[4], b[5])
                        ? itemMesh
                        : MeshClipperManual.ClipMeshToAABB_Debug(itemMesh, b[0], b[1], b[2], b[3], b[4], b[5]);
                    Steps.Call(export, "Append", Steps.BuildExportSubmesh(main, item, clipped, dumper));
                }

                Steps.Call(export, "Complete");
                // get_IfcChunkPaths is the property's getter, called as a method through Call.
                parts = (IReadOnlyList<string>)Steps.Call(export, "get_IfcChunkPaths");
            }

            // All three items fit in one part, named after the target with the _ifcpart0001
            // suffix.
            Assert.Equal(new[] { Path.Combine(Path.GetDirectoryName(target)!, "Plant_ifcpart0001.ifc") }, parts);
            Steps.AssertOutputValid(parts[0], "IFC chunk", 512);

            using IfcStore model = IfcStore.Open(parts[0], accessMode: XbimDBAccess.Read);
            // The meshes were scaled to millimetres by k, and the file's length unit matches.
            Assert.Equal("MILLIMETRE", model.Instances.OfType<IfcProject>().Single().UnitsInContext.LengthUnitName);
            var elements = model.Instances.OfType<IfcBuildingElementProxy>().ToDictionary(element => element.Name.ToString());
            // Names are sorted because the order of the dictionary is not part of what is checked.
            Assert.Equal(new[] { "Column 1", "Slab 1", "Wall 1" }, elements.Keys.OrderBy(name => name));
            Assert.All(model.Instances.OfType<IfcRoot>(), root => Assert.Matches("^[0-3][0-9A-Za-z_$]{21}$", root.GlobalId.ToString()));

            var column = Triangles(elements["Column 1"]);
            // The column lies wholly inside, so it keeps all twelve triangles and its full 3000 mm
            // height.
            Assert.Equal(12, column.Count);
            AssertBounds(column, 1700, 2300, 1400, 1600, 0, 3000);
            var slab = Triangles(elements["Slab 1"]);
            Assert.Equal(12, slab.Count);
            AssertBounds(slab, 0, 2500, 0, 3000, -250, 0);
            // Wall 1 (4 x 0.2 x 3 m from the origin) cut at x = 3 m: its end face goes, the cut is
            // left open, so 2 x 3 x 3 + 2 x 3 x 0.2 + 0.2 x 3 m² remain.
            var wall = Triangles(elements["Wall 1"]);
            AssertBounds(wall, 0, 3000, 0, 200, 0, 3000);
            // 19.8e6 mm² is 18 + 1.2 + 0.6 = 19.8 m², with 1 mm² allowed for rounding.
            Assert.Equal(19.8e6, wall.Sum(Area), tolerance: 1.0);

            var colours = new Dictionary<string, double[]>
            {
                ["Wall 1"] = new[] { 0.8, 0.2, 0.2 },
                ["Column 1"] = new[] { 0.2, 0.2, 0.8 },
                ["Slab 1"] = new[] { 0.6, 0.6, 0.6 },
            };
            foreach (var pair in elements)
            {
                IfcTriangulatedFaceSet faceSet = FaceSet(pair.Value);
                IfcColourRgb colour = model.Instances.OfType<IfcStyledItem>().Single(styled => styled.Item == faceSet)
                    .Styles.OfType<IfcSurfaceStyle>().Single()
                    .Styles.OfType<IfcSurfaceStyleRendering>().Single().SurfaceColour;
                // The colours are compared channel by channel, to within 1e-6.
                Assert.Equal(colours[pair.Key], new double[] { colour.Red, colour.Green, colour.Blue }, Steps.Within(1e-6));

                var set = (IfcPropertySet)model.Instances.OfType<IfcRelDefinesByProperties>()
                    .Single(rel => rel.RelatedObjects.Contains(pair.Value)).RelatingPropertyDefinition;
                // Each element has exactly one related property set, and it has this name.
                Assert.Equal("TELMEREN Data Properties", set.Name.ToString());
                var properties = set.HasProperties.OfType<IfcPropertySingleValue>()
                    .ToDictionary(property => property.Name.ToString(), property => property.NominalValue);
                Assert.Equal(pair.Key, properties["Item Name"].ToString());
                // Unlike the other test file, which compares text, this checks that the layer
                // count is stored as an IfcInteger with value 2.
                if (pair.Key == "Wall 1")
                    Assert.Equal<object>(new Xbim.Ifc4.MeasureResource.IfcInteger(2), properties["Dimensions Layers"]);
            }
        }

        [Fact]
        public void VisibleGroupWhoseGeometryIsAllHiddenIsNotExported()
        {
            // The added Pump group is visible, but its only geometry is in a hidden child.
            TestSupport.OpenPlant(scene => ((JArray)scene.SelectToken("models[0].children[0].children")!).Add(JObject.Parse(
                "{ 'name': 'Pump', 'children': [ { 'name': 'Pump body', 'hidden': true, 'fragments': [ { 'box': [[1, 1, 0], [2, 2, 1]] } ] } ] }")));

            var items = (List<ModelItem>)Steps.Call(new MainClass(), "CollectLeafGeometryItemsWithinSelection", TestSupport.Item("Level 1"));

            // Shed is still collected, while Pump and its hidden body are not.
            Assert.Equal(new[] { "Wall 1", "Column 1", "Slab 1", "Shed" }, items.Select(item => item.DisplayName));
        }

        /// <summary>
        /// Triangles against the box 0..10 on every axis: on z = 5, one with two corners on the
        /// face x = 0 crossing the face x = 10; on y = 5, one holding the box edge x = z = 10; on
        /// x = 5, one around the edge y = z = 10, wholly outside though no one face has all its
        /// corners beyond it.
        /// </summary>
        [Theory]
        [InlineData(0, 2, 5, 15, 2, 5, 0, 8, 5, 40)]
        [InlineData(8, 5, 8, 14, 5, 8, 8, 5, 14, 4)]
        [InlineData(5, 14, 7, 5, 7, 14, 5, 14, 14, 0)]
        public void ClipperKeepsOnlyThePartInsideTheBox(
            double ax, double ay, double az, double bx, double by, double bz, double cx, double cy, double cz, double insideArea)
        {
            var mesh = new DMesh3(true, false, false, false);
            mesh.AppendTriangle(mesh.AppendVertex(new Vector3d(ax, ay, az)), mesh.AppendVertex(new Vector3d(bx, by, bz)), mesh.AppendVertex(new Vector3d(cx, cy, cz)));
            // The original normal is kept to check that clipping preserves the winding.
            Vector3d normal = Normal(MeshTriangles(mesh).Single());

            // Each case's triangle crosses or lies beyond the box, so it is never reported as
            // contained.
            Assert.False(MeshClipperManual.IsFullyContainedInAabb(mesh, 0, 10, 0, 10, 0, 10));
            DMesh3 clipped = MeshClipperManual.ClipMeshToAABB_Debug(mesh, 0, 10, 0, 10, 0, 10);

            // In case one, the full triangle has area 15 × 6 / 2 = 45. Its hypotenuse meets x = 10
            // at y = 4, so the part beyond has area 5 × 2 / 2 = 5, leaving 40. In case two, only
            // the square 8..10 by 8..10 in x and z lies inside, giving 4. In case three, y + z ≥
            // 21 holds on the whole triangle but cannot hold inside the box, giving 0.
            Assert.Equal(insideArea, MeshTriangles(clipped).Sum(Area), 9);
            // A clip with zero area must leave no triangles at all, not just degenerate ones.
            Assert.Equal(insideArea == 0, clipped.TriangleCount == 0);
            Assert.True(MeshClipperManual.IsFullyContainedInAabb(clipped, 0, 10, 0, 10, 0, 10));
            // Each remaining triangle must face the same way as the original, so the dot product
            // of the normals is positive.
            Assert.All(MeshTriangles(clipped), t => Assert.True(Dot(Normal(t), normal) > 0, "winding kept"));
            // The input mesh must come back unchanged, so clipping works on a copy.
            Assert.Equal(new[] { new Vector3d(ax, ay, az), new Vector3d(bx, by, bz), new Vector3d(cx, cy, cz) }, MeshTriangles(mesh).Single());
        }

        /// <summary>A fragment takes the colour its vertices carry as red, green, blue and alpha channels.</summary>
        [Fact]
        public void FragmentColourIsReadFromTheVertexChannels()
        {
            TestSupport.OpenScene("plant.json");
            var path = ((List<InwOaPath3>)Steps.Call(new MainClass(), "GetExactComPaths", TestSupport.Item("Column 1"))).Single();
            var collector = new PrimitiveCollector();

            path.Fragments().Cast<InwOaFragment3>().Single().GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);

            // Channels are rounded to two decimals. Column 1 is read at half alpha.
            Assert.Equal(new[] { 0.2, 0.2, 0.8, 0.5 }, collector.FragmentColor.Select(channel => Math.Round(channel, 2)));
        }

        /// <summary>Two sibling leaves of the same name each keep their own properties.</summary>
        [Fact]
        public void SelectionPropertiesKeepItemsOfEqualPath()
        {
            // Renaming the second child gives two siblings the same path, Plant.nwc/Level 1/Wall
            // 1.
            TestSupport.OpenPlant(scene => scene.SelectToken("models[0].children[0].children[1]")!["name"] = "Wall 1");
            var selection = new ModelItemCollection { TestSupport.Item("Level 1") };

            var properties = new NavisPropertiesDumper().CollectPropertiesForSelection(selection);

            // Both items are kept, the second under its path with a (2) suffix, making four
            // entries in all.
            Assert.Equal(4, properties.Count);
            Assert.Equal(new[] { "Basic Wall", "Concrete Column" },
                new[] { "Plant.nwc/Level 1/Wall 1", "Plant.nwc/Level 1/Wall 1 (2)" }.Select(key => properties[key]["Item"]["Type"]));
        }

        /// <summary>
        /// Colour from property text: "fp color" JSON with spaces after the colons, with and
        /// without a type prefix, and dot-decimal diffuse channels under a comma-decimal culture.
        /// </summary>
        [Fact]
        public void ColourIsReadFromPropertyText()
        {
            var fpColour = new Dictionary<string, Dictionary<string, string>>
            {
                ["Material"] = new Dictionary<string, string> { ["FP Color"] = "TEXT: { \"R\": 0, \"G\": 51, \"B\": 255, \"A\": 255, \"value\": \"Argb\", \"type\": \"color\" }" },
            };
            var diffuse = new Dictionary<string, Dictionary<string, string>>
            {
                ["Material"] = new Dictionary<string, string> { ["Diffuse.Red"] = "0.5", ["Diffuse.Green"] = "0.25", ["Diffuse.Blue"] = "1", ["Transparent"] = "0.25" },
            };
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // The German culture uses a comma as the decimal separator, so the dot-decimal
                // diffuse text only parses correctly if read with the invariant culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.True(NavisColorHelper.TryExtractColor(fpColour, out float r, out float g, out float b, out float a));
                // Channels on a 0 to 255 scale are divided by 255. So G 51 gives 0.2, and B 255
                // and A 255 give 1.
                Assert.Equal(new[] { 0f, 0.2f, 1f, 1f }, new[] { r, g, b, a });
                fpColour["Material"]["FP Color"] = "{ \"R\": 51, \"G\": 51, \"B\": 255 }";
                Assert.True(NavisColorHelper.TryExtractColor(fpColour, out r, out g, out b, out a));
                // Without an A entry, alpha defaults to 1.
                Assert.Equal(new[] { 0.2f, 0.2f, 1f, 1f }, new[] { r, g, b, a });
                Assert.True(NavisColorHelper.TryExtractColor(diffuse, out r, out g, out b, out a));
                // A Transparent value of 0.25 becomes alpha 1 − 0.25 = 0.75.
                Assert.Equal(new[] { 0.5f, 0.25f, 1f, 0.75f }, new[] { r, g, b, a });
            }
            finally
            {
                // The thread's culture is restored even if an assertion fails, so it cannot affect
                // later tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        private static IfcTriangulatedFaceSet FaceSet(IfcBuildingElementProxy element)
        {
            // Expects exactly one shape representation with one face set, and throws otherwise.
            return element.Representation.Representations.OfType<IfcShapeRepresentation>().Single()
                .Items.OfType<IfcTriangulatedFaceSet>().Single();
        }

        private static List<Vector3d[]> Triangles(IfcBuildingElementProxy element)
        {
            IfcTriangulatedFaceSet faceSet = FaceSet(element);
            var points = faceSet.Coordinates.CoordList
                .Select(row => row.Select(c => double.Parse(c.ToString(), CultureInfo.InvariantCulture)).ToArray())
                .Select(c => new Vector3d(c[0], c[1], c[2])).ToList();
            // CoordIndex is 1-based, so each index is reduced by one before it picks a point.
            return faceSet.CoordIndex
                .Select(row => row.Select(i => points[int.Parse(i.ToString(), CultureInfo.InvariantCulture) - 1]).ToArray())
                .ToList();
        }

        private static List<Vector3d[]> MeshTriangles(DMesh3 mesh)
        {
            return mesh.TriangleIndices().Select(mesh.GetTriangle)
                .Select(t => new[] { mesh.GetVertex(t.a), mesh.GetVertex(t.b), mesh.GetVertex(t.c) }).ToList();
        }

        private static Vector3d Normal(Vector3d[] t)
        {
            Vector3d u = t[1] - t[0], v = t[2] - t[0];
            // The cross product is not normalised; its length is twice the triangle's area.
            return new Vector3d(u.y * v.z - u.z * v.y, u.z * v.x - u.x * v.z, u.x * v.y - u.y * v.x);
        }

        private static double Dot(Vector3d u, Vector3d v) => u.x * v.x + u.y * v.y + u.z * v.z;

        private static double Area(Vector3d[] t)
        {
            Vector3d n = Normal(t);
            // For the triangle (0,0,0), (2,0,0), (0,2,0), n is (0,0,4), so the area is 4 / 2 = 2.
            return Math.Sqrt(Dot(n, n)) / 2;
        }

        private static void AssertBounds(List<Vector3d[]> triangles, double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
        {
            var points = triangles.SelectMany(t => t).ToList();
            // Bounds are compared in the order minX, maxX, minY, maxY, minZ, maxZ, to within 1e-3.
            Assert.Equal(new[] { minX, maxX, minY, maxY, minZ, maxZ },
                new[] { points.Min(p => p.x), points.Max(p => p.x), points.Min(p => p.y), points.Max(p => p.y), points.Min(p => p.z), points.Max(p => p.z) },
                Steps.Within(1e-3));
        }
    }

    /// <summary>
    /// What MainClass's export methods do where Mono cannot compile them (they name the WPF
    /// progress window), done here with its own loadable methods and no window.
    /// </summary>
    internal static class SelectionExportSteps
    {
        /// <summary>
        /// Covers both static and instance members, public and not, so private add-in methods can
        /// be reached.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Calls a member of an object, or a static one when target is a Type.</summary>
        public static object Call(object target, string name, params object?[] args)
        {
            Type type = target as Type ?? target.GetType();
            // Matches by name and parameter count only. Two members with the same name and arity
            // make Single throw.
            MethodInfo method = type.GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                // Out and ref results are written back into args, which callers then read by
                // index.
                return method.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the inner exception with its own stack trace, so tests see the add-in's
                // exception type.
                ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
                throw;
            }
        }

        /// <summary>
        /// The comparer treats two doubles as equal when they differ by at most the tolerance. It
        /// suits element-by-element sequence checks.
        /// </summary>
        public static IEqualityComparer<double> Within(double tolerance) => new ToleranceComparer(tolerance);

        /// <summary>
        /// Types are looked up in the CustomTabSample namespace, and a missing name throws.
        /// </summary>
        public static Type AddInType(string name) => typeof(MainClass).Assembly.GetType("CustomTabSample." + name, true)!;

        public static object New(string typeName, params object?[] args)
        {
            // The binding flags allow non-public constructors. A null argument matches any
            // reference-type parameter.
            return Activator.CreateInstance(AddInType(typeName), Any, null, args, null)!;
        }

        /// <summary>ValidateRequestedOutput as the export's final check calls it.</summary>
        public static void AssertOutputValid(string path, string label, long minBytes)
        {
            // Slot 3 receives the failure text, which becomes the assertion message.
            var args = new object?[] { path, label, minBytes, null };
            Assert.True((bool)Call(typeof(MainClass), "ValidateRequestedOutput", args), (string?)args[3]);
        }

        /// <summary>ReadSectionBox, then the scaling to mm: minX, maxX, minY, maxY, minZ, maxZ.</summary>
        public static double[] SectionBoundsInMm(MainClass main, Document doc)
        {
            var box = new object[] { doc, 0d, 0d, 0d, 0d, 0d, 0d };
            Assert.True((bool)Call(main, "ReadSectionBox", box));
            double k = (double)Call(main, "get_DocToMm");
            // ReadSectionBox gives minimum x, y, z and then maximum x, y, z. This reorders them to
            // minX, maxX, minY, maxY, minZ, maxZ and scales each value by k into millimetres.
            return new[] { box[1], box[4], box[2], box[5], box[3], box[6] }.Select(v => (double)v * k).ToArray();
        }

        /// <summary>CollectSectionIntersectingLeafGeometryItems.</summary>
        public static List<ModelItem> CollectSectionLeaves(MainClass main, Document doc, double[] b)
        {
            var results = new List<ModelItem>();
            // An explicit stack walks every model's tree depth-first without recursion.
            var stack = new Stack<ModelItem>(doc.Models.Select(model => model.RootItem).Where(root => root != null));
            while (stack.Count > 0)
            {
                ModelItem item = stack.Pop();
                // A hidden item, or one outside the box, is skipped together with its whole
                // subtree.
                if (item.IsHidden || !(bool)Call(main, "IntersectsSectionBounds", item, b[0], b[1], b[2], b[3], b[4], b[5], false))
                    continue;
                var children = item.Children.Where(child => child != null).ToList();
                // Children are pushed last-first, so they pop in their original order.
                for (int i = children.Count - 1; i >= 0; i--)
                    if (!children[i].IsHidden)
                        stack.Push(children[i]);
                // Hidden children still count in the geometry test, so a group whose geometry is
                // all hidden is not a leaf. The Contains check keeps an item from being added
                // twice.
                if (item.FindFirstGeometry() != null && !children.Any(child => child.FindFirstGeometry() != null) && !results.Contains(item))
                    results.Add(item);
            }

            return results;
        }

        /// <summary>BuildSubmeshFromPath with CreateSubMesh: the path's fragments near the box in world mm.</summary>
        public static DMesh3 BuildSubmeshFromPath(MainClass main, InwOaPath3 path, double[] b)
        {
            double k = (double)Call(main, "get_DocToMm");
            var combined = new DMesh3(true, false, false, false);
            foreach (InwOaFragment3 fragment in path.Fragments())
            {
                // Fragments that miss the box are left out before any geometry is generated.
                if (!(bool)Call(main, "FragmentIntersectsSectionBounds", fragment, b[0], b[1], b[2], b[3], b[4], b[5], false))
                    continue;
                var collector = new PrimitiveCollector();
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                var sub = new DMesh3(true, false, false, false);
                var m = (double[])Call(main, "BuildMatrixFromInwLTransform3f", fragment.GetLocalToWorldMatrix());
                // Each vertex goes through the fragment's local-to-world matrix and is then scaled
                // by k, so the mesh is in world millimetres.
                foreach (float[] v in collector.Vertices)
                {
                    var p = (double[])Call(main, "TransformPoint", m, v[0], v[1], v[2]);
                    sub.AppendVertex(new Vector3d(p[0] * k, p[1] * k, p[2] * k));
                }

                // Indices are read three at a time, each triple becoming one triangle.
                for (int i = 0; i < collector.Indices.Count; i += 3)
                    sub.AppendTriangle(collector.Indices[i], collector.Indices[i + 1], collector.Indices[i + 2]);
                DWGExporter.MeshEditor.AppendMesh(combined, sub);
            }

            return combined;
        }

        /// <summary>BuildExportSubmesh with properties, colours and transparency all exported.</summary>
        public static SubmeshWithProperties BuildExportSubmesh(MainClass main, ModelItem item, DMesh3 mesh, NavisPropertiesDumper dumper)
        {
            // The colour comes from the item's first geometry's active colour, not from its
            // properties.
            Color colour = item.FindFirstGeometry().ActiveColor;
            var properties = dumper.CollectAllPropertiesDict(item, null!);
            // Transparency is taken from the same property dictionary that is attached to the
            // submesh.
            return new SubmeshWithProperties
            {
                Mesh = mesh,
                ItemGuid = item.InstanceGuid.ToString(),
                NavisProperties = properties,
                ColorR = (float)colour.R,
                ColorG = (float)colour.G,
                ColorB = (float)colour.B,
                TreePath = (string)Call(main, "GetFullItemPath", item),
                TreeIdentityPath = (string)Call(main, "GetFullItemIdentityPath", item),
                ItemName = (string)Call(main, "GetItemDisplayName", item),
                Transparency = (float)Call(main, "ExtractMaterialTransparency", properties),
            };
        }

        private sealed class ToleranceComparer : IEqualityComparer<double>
        {
            private readonly double _tolerance;

            public ToleranceComparer(double tolerance) => _tolerance = tolerance;

            public bool Equals(double x, double y) => Math.Abs(x - y) <= _tolerance;

            /// <summary>
            /// Every value hashes to 0, so hash-based lookups always fall through to Equals and its
            /// tolerance.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}

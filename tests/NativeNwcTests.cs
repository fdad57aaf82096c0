/*
 * Builds a native NWC and NWD for the pump-room scene's two items by running the add-in's own
 * steps through reflection, with no progress window. The section box is read in millimetres, and
 * the document orientation is read. Each item's mesh instances and property submesh are appended
 * to a NativeNwcSelectionExport, and Complete finishes it. The resulting NWC text is then split
 * into tab-separated records. The tests check its units, axes, node tree, properties, materials
 * and the bounds of each fragment's triangles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using CustomTabSample;
using g4;
using Xunit;
using Steps = Tests.SelectionExportSteps;

namespace Tests
{
    public class NativeNwcTests
    {
        [Fact]
        public void NwcHoldsBothItemsInMillimetresAndTheNwdPassesTheConvertersChecks()
        {
            Document doc = TestSupport.OpenScene("pump-room.json");
            var main = new MainClass();
            double[] b = Steps.SectionBoundsInMm(main, doc);
            ExportOptions options = ExportSettings.SlicerToolOptions;
            options.ExportProperties = options.ExportColors = options.ExportTransparency = true;
            string dir = Path.Combine(TestSupport.DataRoot, "nwc-" + Guid.NewGuid().ToString("N"));
            string nwcPath = Path.Combine(dir, "PumpRoom.nwc");
            string nwdPath = Path.Combine(dir, "PumpRoom.nwd");
            var log = new List<string>();

            // ExportSelectionToNativeNwc for the scene's two items, both wholly inside the section box.
            var orientation = new object?[] { doc, null, null };
            // GetDocumentOrientation fills slots 1 and 2 of the argument array as out values, and
            // these go straight into the export's constructor.
            Steps.Call(main, "GetDocumentOrientation", orientation);
            var dumper = new NavisPropertiesDumper();
            object export = Steps.New("NativeNwcSelectionExport",
                options, "PumpRoom", nwcPath, nwdPath, orientation[1], orientation[2], (Action<string>)log.Add, null);
            using ((IDisposable)export)
            {
                foreach (ModelItem item in new[] { TestSupport.Item("Pump"), TestSupport.Item("Tank") })
                {
                    IList instances = BuildNativeMeshInstancesFromItem(main, item, b, out string? key, out double[]? placement, out bool reverses);
                    // The mesh is empty because the geometry goes through the instances. The
                    // submesh carries only the item's name, properties and colour.
                    SubmeshWithProperties submesh = Steps.BuildExportSubmesh(main, item, new DMesh3(true, false, false, false), dumper);
                    Steps.Call(export, "Append", submesh, instances, key, placement, reverses);
                }

                Steps.Call(export, "Complete");
            }

            // The minimum sizes are 1024 bytes for the NWC and 8192 bytes for the NWD.
            Steps.AssertOutputValid(nwcPath, "NWC model", 1024);
            Steps.AssertOutputValid(nwdPath, "NWD", 8192);
            Assert.Contains("IfcBatchConverter: supported Autodesk finalizer produced a valid NWD.", log);
            Assert.Contains("IfcBatchConverter: NWD durable validation succeeded.", log);
            // A zero byte near the start sets the NWD apart from a text file such as the NWC.
            Assert.Contains((byte)0, File.ReadAllBytes(nwdPath).Take(64));

            string[] lines = File.ReadAllLines(nwcPath);
            Assert.Equal("NWC-STANDIN 1", lines[0]);
            // After the header line, lines starting with # are skipped. Field 0 of each record is
            // its kind.
            var records = lines.Skip(1).Where(line => !line.StartsWith("#")).Select(line => line.Split('\t')).ToList();
            Assert.Equal(new[] { "units", "2", "millimetres" }, records.Single(r => r[0] == "units"));
            Assert.Equal(new[] { "up", "0", "0", "1" }, records.Single(r => r[0] == "up"));
            Assert.Equal(new[] { "front", "0", "-1", "0" }, records.Single(r => r[0] == "front"));
            // In a node record, field 1 is the id, field 2 the parent id, field 4 the kind and
            // field 5 the name. Single requires each name to be unique within its kind.
            string NodeId(string kind, string name) => records.Single(r => r[0] == "node" && r[4] == kind && r[5] == name)[1];
            // Each item is listed with its type, RGB colour and one bounds array per fragment, in
            // millimetres, in the order minX, maxX, minY, maxY, minZ, maxZ. The pump has two
            // fragments.
            var expected = new[]
            {
                ("Pump", "Centrifugal Pump", new[] { 0.9, 0.5, 0.1 }, new[]
                {
                    new double[] { 1700, 2300, 1400, 1600, 0, 1000 },
                    new double[] { 500, 700, 500, 700, 0, 500 },
                }),
                ("Tank", "Storage Tank", new[] { 0.1, 0.4, 0.7 }, new[] { new double[] { 3000, 4000, 0, 1000, 0, 2000 } }),
            };
            foreach (var (name, type, colour, fragments) in expected)
            {
                string id = NodeId("group", name);
                // Each item's group must hang directly under the Pump Room.nwc group.
                Assert.Equal(NodeId("group", "Pump Room.nwc"), records.Single(r => r[0] == "node" && r[1] == id)[2]);
                var properties = records.Where(r => r[0] == "property" && r[1] == id).ToDictionary(r => r[2], r => r[4]);
                Assert.Equal(name, properties["Item Name"]);
                Assert.Equal(type, properties["Item Type"]);
                string[] material = records.Single(r => r[0] == "material" && r[1] == id);
                Assert.Equal(colour, material.Skip(2).Take(3).Select(Number), Steps.Within(1e-6));

                for (int fragment = 0; fragment < fragments.Length; fragment++)
                {
                    string geometry = NodeId("geometry", name + " Geometry " + (fragment + 1));
                    // A triangle record holds its three corners as nine numbers from field 2. This
                    // flattens them into 3 points per triangle.
                    var points = records.Where(r => r[0] == "triangle" && r[1] == geometry)
                        .SelectMany(r => Enumerable.Range(0, 3).Select(corner => r.Skip(2 + corner * 3).Take(3).Select(Number).ToArray()))
                        .ToList();
                    // Thirty-six corners make twelve triangles, a box for each fragment.
                    Assert.Equal(36, points.Count);
                    Assert.Equal(fragments[fragment],
                        Enumerable.Range(0, 6).Select(i => i % 2 == 0 ? points.Min(p => p[i / 2]) : points.Max(p => p[i / 2])),
                        Steps.Within(1e-3));
                }
            }

            // A complete file: three geometries with 36 triangles in all.
            Assert.Equal(new[] { "end", "3", "36" }, records.Last().Where((field, i) => i != 1));
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// BuildNativeMeshInstancesFromItem for an item wholly inside the box: each fragment's
        /// geometry in its own units, placed relative to the first fragment's transform.
        /// </summary>
        private static IList BuildNativeMeshInstancesFromItem(
            MainClass main, ModelItem item, double[] b, out string? assemblyKey, out double[]? placement, out bool placementReverses)
        {
            // Only fragments that intersect the section box take part. The last argument is an out
            // flag that reflection writes back into args.
            var relevant = new List<InwOaFragment3>();
            foreach (InwOaPath3 path in (List<InwOaPath3>)Steps.Call(main, "GetExactComPaths", item))
            {
                foreach (InwOaFragment3 fragment in path.Fragments())
                {
                    var args = new object[] { fragment, b[0], b[1], b[2], b[3], b[4], b[5], false };
                    if (!(bool)Steps.Call(main, "FragmentIntersectsSectionBounds", args)) continue;
                    relevant.Add(fragment);
                    // The out flag reports whether the fragment lies wholly inside. Every fragment
                    // in this scene must.
                    Assert.True((bool)args[7], item.DisplayName + " lies inside the section box");
                }
            }

            // k converts document units to millimetres.
            double k = (double)Steps.Call(main, "get_DocToMm");
            Type instanceType = Steps.AddInType("NativeNwcMeshInstance");
            var instances = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(instanceType))!;
            object keyBuilder = Steps.New("NativeNwcAssemblyKeyBuilder");
            // If the first fragment's matrix cannot be inverted, inverse stays null and placement
            // stays null. Each fragment then keeps its world matrix and its own reverse flag.
            double[]? inverse = null;
            placement = null;
            placementReverses = false;
            foreach (InwOaFragment3 fragment in relevant)
            {
                var world = (double[])Steps.Call(main, "BuildMatrixFromInwLTransform3f", fragment.GetLocalToWorldMatrix());
                bool fragmentReverses = Convert.ToBoolean(fragment.IsTransformReverses);
                var invert = new object?[] { world, null };
                if (fragment == relevant[0] && (bool)Steps.Call(typeof(MainClass), "TryInvertMatrix4x4", invert))
                {
                    inverse = (double[])invert[1]!;
                    // The placement is the first fragment's world matrix with its translation
                    // scaled into millimetres.
                    placement = (double[])Steps.Call(typeof(MainClass), "ScaleTransformTranslation", world, k);
                    placementReverses = fragmentReverses;
                }

                var relative = inverse != null ? (double[])Steps.Call(typeof(MainClass), "MultiplyMatrix4x4", world, inverse) : world;
                // The flag is relative to the first fragment. If both fragments reverse, the
                // result is false; if only this one does, it is true.
                bool reverses = inverse != null ? fragmentReverses ^ placementReverses : fragmentReverses;
                var sourceKey = (string?)Steps.Call(typeof(MainClass), "TryGetNativeSourceGeometryKey", fragment);
                // The key builder sees every relevant fragment before the triangle check, so
                // fragments that give no mesh still shape the assembly key.
                Steps.Call(keyBuilder, "Add", sourceKey, relative, reverses);
                var collector = new PrimitiveCollector();
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eCOLOR, collector);
                // Fragments with fewer than three indices or no vertices give no instance.
                if (collector.Indices.Count < 3 || collector.Vertices.Count == 0) continue;
                instances.Add(Steps.Call(instanceType, "FromLocalGeometry", collector.Vertices, collector.Indices, relative, reverses, k, sourceKey));
            }

            // Complete returns the assembly key, which may be null and is passed on to Append
            // unchanged.
            assemblyKey = (string?)Steps.Call(keyBuilder, "Complete");
            return instances;
        }
    }
}

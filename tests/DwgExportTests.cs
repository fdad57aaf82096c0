/*
 * Runs the private MainClass.ExportElements on items of the plant scene, then reads the saved
 * drawing back as text to check its MESH entities. Each test gets its own folder, and the
 * constructor reloads the scene and sets the static config before any export. Export builds the
 * SelectedItem list and identity strings, and ExportElements writes the drawing. ReadMeshes parses
 * group code pairs into vertex lists and triangle counts, which AssertBounds compares per axis in
 * millimetres.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using DWGExporter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The DWG export behind the licence check: MainClass.ExportElements as the ExportConfirmed
    /// handler calls it, with the export list built as ExportDwgWindow.TryAddSelectedItem builds it,
    /// and the drawing saved by the AutoCAD core console stand-in read back.
    /// </summary>
    public class DwgExportTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test writes into its own GUID-named folder
        /// and drawings from different tests or earlier runs never collide.
        /// </summary>
        private readonly string _folder = Path.Combine(TestSupport.DataRoot, "dwg-" + Guid.NewGuid().ToString("N"));

        public DwgExportTests()
        {
            Directory.CreateDirectory(_folder);
            TestSupport.OpenScene("plant.json");
            AppConfigManager.Config.AutoCadInstallFolder = TestSupport.BinDir;
            // Config is static, so these settings are set again before every test and a value left
            // by another test cannot change what is exported.
            AppConfigManager.Config.AddPointsToPipe = false;
        }

        [Fact]
        public void EachSelectedItemBecomesOneMeshInMillimetres()
        {
            string dwg = Path.Combine(_folder, "Export.dwg");

            Assert.Equal((true, ""), Export(dwg, false, "Wall 1", "Column 1"));

            var meshes = ReadMeshes(dwg);
            Assert.Equal(2, meshes.Count);
            Assert.All(meshes, mesh => Assert.Equal(12, mesh.Triangles));
            // Model metres come out as millimetres: the wall spans 4 x 0.2 x 3 m, written as 4000
            // x 200 x 3000.
            AssertBounds(new[] { 0, 0, 0, 4000, 200, 3000.0 }, meshes[0]);
            // Column 1's fragment is turned a quarter about Z and moved to (2, 1.5, 0) m.
            AssertBounds(new[] { 1700, 1400, 0, 2300, 1600, 3000.0 }, meshes[1]);
        }

        [Fact]
        public void DrawingHeldOpenFailsWithItsOwnMessage()
        {
            string dwg = Path.Combine(_folder, "Open.dwg");
            Assert.True(Export(dwg, false, "Wall 1").Ok);

            // FileShare.None keeps the drawing locked as if another program had it open, so the
            // second export must fail with DwgDrawingOpenException's message.
            using (new FileStream(dwg, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal((false, new DwgDrawingOpenException(dwg).Message), Export(dwg, false, "Column 1"));
            }

            // After the lock is released, the file still holds only Wall 1's mesh, so the failed
            // export left the drawing as it was.
            Assert.Single(ReadMeshes(dwg));
        }

        [Fact]
        public void AppendingKeepsTheDrawingsMeshesAndAddsTheNewOnes()
        {
            string dwg = Path.Combine(_folder, "Append.dwg");
            Assert.True(Export(dwg, false, "Wall 1").Ok);

            Assert.Equal((true, ""), Export(dwg, true, "Column 1", "Slab 1"));

            var meshes = ReadMeshes(dwg);
            Assert.Equal(3, meshes.Count);
            // Meshes come back in drawing order: the kept wall first, then the appended items in
            // the order given.
            AssertBounds(new[] { 0, 0, 0, 4000, 200, 3000.0 }, meshes[0]);
            AssertBounds(new[] { 1700, 1400, 0, 2300, 1600, 3000.0 }, meshes[1]);
            // The slab lies below Z = 0 and is 250 mm thick.
            AssertBounds(new[] { 0, 0, -250, 2500, 3000, 0.0 }, meshes[2]);
        }

        [Fact]
        public void SelectionWithoutTrianglesFailsAndSavesNothing()
        {
            string dwg = Path.Combine(_folder, "Empty.dwg");

            // Notes yields no triangles, so the call returns false with this message and no
            // drawing file is created.
            Assert.Equal((false, "Export failed: no valid geometry remained after processing all picks."), Export(dwg, false, "Notes"));
            Assert.False(File.Exists(dwg));
        }

        /// <summary>
        /// Builds one SelectedItem per named item and its COM path, as TryAddSelectedItem does when
        /// the item itself is the picked root, then calls ExportElements as the handler does.
        /// </summary>
        private static (bool Ok, string Failure) Export(string dwgPath, bool append, params string[] names)
        {
            var selected = new List<SelectedItem>();
            foreach (string name in names)
            {
                ModelItem item = TestSupport.Item(name);
                BoundingBox3D bb = item.BoundingBox(true);
                // The centre is the midpoint of the bounding box on each axis, e.g. Min.X 0 and
                // Max.X 4 give X 2.
                var center = new Point3D((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, (bb.Min.Z + bb.Max.Z) / 2);
                // Ancestry lists the top ancestor first, so the path reads from the root down to
                // the item, joined by " / ".
                string path = string.Join(" / ", Ancestry(item).Select(i => i.DisplayName));
                // The identity uses the instance GUID when one is set and the literal guid:none
                // otherwise, followed by the hash code and path; invariant culture keeps the
                // numbers the same under any locale.
                string identity = string.Format(CultureInfo.InvariantCulture, "{0}|hash:{1}|path:{2}",
                    item.InstanceGuid != Guid.Empty ? item.InstanceGuid.ToString("D") : "guid:none", item.InstanceHashCode, path);
                var comPaths = ((IEnumerable)ComApiBridge.ToInwOpSelection(new ModelItemCollection { item }).HitPaths()).OfType<InwOaPath3>();
                foreach (InwOaPath3 comPath in comPaths)
                {
                    string pathIdentity = "pathId:" + comPath.nwID + "|pathHandle:" + comPath.nwHandle;
                    int fragments = comPath.Fragments().Cast<object>().Count();
                    // The item is passed as both the picked root and the picked item, which is why
                    // identity appears twice in the keys; each entry carries its own path's
                    // fragment count.
                    selected.Add(new SelectedItem(item, item, comPath, 1, center, path, path, item.DisplayName, new[] { item.DisplayName }, null,
                        identity + "|" + identity + "|" + pathIdentity, identity + "|" + identity, pathIdentity, string.Empty, fragments));
                }
            }

            // Slot 3 starts null and is read after the call, so ExportElements fills it; on
            // success its FailureMessage is empty, as the tests assert.
            var arguments = new object?[] { selected, dwgPath, new SelectionCaptureStats(), null, null, append };
            var ok = (bool)typeof(MainClass).GetMethod("ExportElements", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(new MainClass(), arguments);
            return (ok, (string)arguments[3]!.GetType().GetProperty("FailureMessage")!.GetValue(arguments[3]));
        }

        private static IEnumerable<ModelItem> Ancestry(ModelItem item)
        {
            // The recursion places each parent before its child, ending with the item itself.
            return item.Parent == null ? new[] { item } : Ancestry(item.Parent).Concat(new[] { item });
        }

        /// <summary>
        /// The MESH entities of the stand-in's drawing (a signature line, then DXF group code / value
        /// lines), each as its vertices and its triangle count.
        /// </summary>
        private static List<(List<double[]> Vertices, int Triangles)> ReadMeshes(string dwgPath)
        {
            string[] lines = File.ReadAllLines(dwgPath);
            // After the signature line, the file is read as pairs of lines: an integer group code,
            // then its value.
            Assert.Equal("DWG-STANDIN 1", lines[0]);
            var pairs = Enumerable.Range(0, (lines.Length - 1) / 2)
                .Select(i => (Code: int.Parse(lines[1 + (2 * i)].Trim(), CultureInfo.InvariantCulture), Value: lines[2 + (2 * i)].Trim()))
                .ToList();
            var meshes = new List<(List<double[]>, int)>();
            for (int i = 0; i < pairs.Count; i++)
            {
                if (pairs[i] != (0, "MESH"))
                {
                    continue;
                }

                // An entity runs up to the next code 0 pair; if none followed, FindIndex would
                // give -1 and GetRange would throw, so every MESH must be followed by another code
                // 0 pair.
                int end = pairs.FindIndex(i + 1, p => p.Code == 0);
                var entity = pairs.GetRange(i, end - i);
                double Number(int at) => double.Parse(entity[at].Value, CultureInfo.InvariantCulture);
                // Code 92 holds the vertex count and is followed by x, y, z pairs for each vertex:
                // with the count at index 5, vertex 1 reads indices 9, 10 and 11.
                int count = entity.FindIndex(p => p.Code == 92);
                var vertices = Enumerable.Range(0, (int)Number(count))
                    .Select(v => new[] { Number(count + 1 + (3 * v)), Number(count + 2 + (3 * v)), Number(count + 3 + (3 * v)) })
                    .ToList();
                // The code 93 value is divided by 4, counting four list entries per triangle: 48
                // gives the 12 triangles asserted above.
                meshes.Add((vertices, (int)Number(entity.FindIndex(p => p.Code == 93)) / 4));
            }

            return meshes;
        }

        private static void AssertBounds(double[] expected, (List<double[]> Vertices, int Triangles) mesh)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                // The expected array holds the three minima, then the three maxima, and each is
                // compared to three decimal places.
                Assert.Equal(expected[axis], mesh.Vertices.Min(v => v[axis]), 3);
                Assert.Equal(expected[axis + 3], mesh.Vertices.Max(v => v[axis]), 3);
            }
        }
    }
}

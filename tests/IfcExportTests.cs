/*
 * Exports IFC files through the add-in's internal types, reached by reflection, and reads them
 * back with Xbim to check elements, geometry, colours, property sets, units and GUIDs. Export
 * first selects items by name and turns each geometry path into an IfcSelectionItem. It then loads
 * the saved exporter settings, sets only the append flag, and calls IfcExportService.Export. Each
 * test opens a scene through TestSupport and writes into its own folder. The small helpers below
 * flatten the IFC objects into coordinates, colours and property dictionaries for the assertions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using DWGExporter;
using Newtonsoft.Json.Linq;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.PresentationAppearanceResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.SharedBldgElements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The IFC export behind the licence check: IfcExportService.Export as IfcExporterCommand calls
    /// it, with the export list built as IfcExporterWindow.OnSelectionChanged builds it from the
    /// current selection, and the file read back with the Xbim stand-in.
    /// </summary>
    public class IfcExportTests
    {
        private static readonly Assembly AddIn = typeof(MainClass).Assembly;
        /// <summary>
        /// GetType is given throwOnError true, so a renamed type fails when the class loads instead
        /// of producing a null Type.
        /// </summary>
        private static readonly Type Utilities = AddIn.GetType("DWGExporter.IfcSelectionUtilities", true);
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh GUID-named folder,
        /// and outputs never collide.
        /// </summary>
        private readonly string _folder = Path.Combine(TestSupport.DataRoot, "ifc-" + Guid.NewGuid().ToString("N"));

        public IfcExportTests()
        {
            Directory.CreateDirectory(_folder);
        }

        [Fact]
        public void EachItemBecomesAnElementWithItsTrianglesPropertiesAndColour()
        {
            TestSupport.OpenScene("plant.json");
            string ifc = Path.Combine(_folder, "Plant.ifc");

            Export(ifc, false, "Wall 1", "Column 1");

            Assert.Contains("IFCBUILDINGELEMENTPROXY(", File.ReadAllText(ifc));
            using var model = IfcStore.Open(ifc, accessMode: Xbim.IO.XbimDBAccess.Read);
            var elements = model.Instances.OfType<IfcBuildingElementProxy>().ToList();
            Assert.Equal(new[] { "Wall 1", "Column 1" }, elements.Select(e => e.Name.ToString()));
            // CoordIndex holds one row per triangle. Twelve triangles per element is the count for
            // a box whose six faces are split in two.
            Assert.All(elements, e => Assert.Equal(12, FaceSets(e).Sum(f => f.CoordIndex.Count)));
            Assert.Equal(4.0, Coordinates(elements[0]).Max(p => p[0]), 6);
            // Column 1's lowest corner, rounded to six decimals on each axis, is (1.7, 1.4, 0).
            Assert.Equal(new[] { 1.7, 1.4, 0 }, Enumerable.Range(0, 3).Select(axis => Math.Round(Coordinates(elements[1]).Min(p => p[axis]), 6)));
            // Colour rounds each channel to three decimals, so these compare exactly.
            Assert.Equal((0.8, 0.2, 0.2), Colour(model, elements[0]));
            Assert.Equal((0.2, 0.2, 0.8), Colour(model, elements[1]));
            var properties = Properties(model, elements[0]);
            Assert.Equal("Basic Wall", properties["DaldeLin Properties"]["Item Type"]);
            Assert.Equal("2", properties["DaldeLin Properties"]["Dimensions Layers"]);
            // The context set records the item's path from the model file down, joined with
            // slashes.
            Assert.Equal("Plant.nwc/Level 1/Wall 1", properties["TELMEREN Context"]["Navisworks Item Path"]);
            // An IFC GlobalId is the 22-character compressed GUID. Its first character is 0 to 3
            // and the rest come from the 64-character IFC alphabet.
            Assert.All(model.Instances.OfType<IfcRoot>(), root => Assert.Matches("^[0-3][0-9A-Za-z_$]{21}$", root.GlobalId.ToString()));
        }

        [Fact]
        public void AppendingKeepsTheFirstItemsAndAddsTheNewOnesToTheSameProjectInItsUnit()
        {
            TestSupport.OpenPlant(scene => scene["displayUnits"] = "Feet");
            string ifc = Path.Combine(_folder, "Append.ifc");
            // The first export is made with Feet as display units, which fixes the file's length
            // unit.
            Export(ifc, false, "Wall 1", "Column 1");
            // The scene is reopened with its default units before the append, to show the file
            // keeps its own unit.
            TestSupport.OpenScene("plant.json");

            Export(ifc, true, "Slab 1", "Wall 1");

            using var model = IfcStore.Open(ifc, accessMode: Xbim.IO.XbimDBAccess.Read);
            var elements = model.Instances.OfType<IfcBuildingElementProxy>().ToList();
            Assert.Equal(new[] { "Wall 1", "Column 1", "Slab 1", "Wall 1" }, elements.Select(e => e.Name.ToString()));
            // Wall 1 is exported twice, yet all four elements get distinct GlobalIds.
            Assert.Equal(4, elements.Select(e => e.GlobalId.ToString()).Distinct().Count());
            var project = Assert.Single(model.Instances.OfType<IfcProject>());
            Assert.All(elements, e => Assert.Contains(model.Instances.OfType<IfcRelAggregates>(), r => r.RelatingObject == project && r.RelatedObjects.Contains(e)));
            // Appended items join the existing project, so its unit stays FOOT.
            Assert.Equal("FOOT", project.UnitsInContext.LengthUnitName);
            // The new Slab 1 is converted into the file's unit. It ends at 2500 mm, and 2500 /
            // 304.8 gives about 8.202 feet.
            Assert.Equal(2500 / 304.8, Coordinates(elements[2]).Max(p => p[0]), 6);
        }

        [Fact]
        public void SelectionWithoutTrianglesFailsAndLeavesNoFile()
        {
            // Adds an item whose only fragment is a single line segment, so it has vertices but no
            // triangles.
            TestSupport.OpenPlant(scene => ((JArray)scene.SelectToken("models[0].children[0].children")!).Add(JObject.Parse(
                "{ 'name': 'Centreline', 'fragments': [ { 'vertices': [[0, 0, 0], [4, 0, 0]], 'lines': [[0, 1]] } ] }")));
            string ifc = Path.Combine(_folder, "Empty.ifc");

            var failure = Assert.Throws<InvalidOperationException>(() => Export(ifc, false, "Centreline"));

            Assert.Equal("No geometry-bearing items were found in the current selection.", failure.Message);
            // The failure must happen before anything is written, so no file is left at the target
            // path.
            Assert.False(File.Exists(ifc));
        }

        [Fact]
        public void ReplacingAnItemOfAnItemSetReportsTheOldAndTheNewItem()
        {
            // The same assertions run against both IfcItemSet types, DWGExporter's and
            // CustomTabSample's.
            foreach (IList<int> set in new IList<int>[] { new DWGExporter.IfcItemSet<int> { 1, 2 }, new CustomTabSample.IfcItemSet<int> { 1, 2 } })
            {
                NotifyCollectionChangedEventArgs? change = null;
                ((INotifyCollectionChanged)set).CollectionChanged += (_, e) => change = e;

                set[1] = 5;

                Assert.Equal(new[] { 1, 5 }, set);
                Assert.Equal(NotifyCollectionChangedAction.Replace, change!.Action);
                // Replacing index 1 must report the new value 5, the old value 2 and the starting
                // index 1.
                Assert.Equal(new object[] { 5, 2, 1 }, new[] { change.NewItems[0], change.OldItems[0], change.NewStartingIndex });
            }
        }

        /// <summary>
        /// The IFC length unit follows the display units; the geometry is converted from the
        /// document units into it.
        /// </summary>
        [Theory]
        [InlineData("Meters", "Millimeters", "MILLIMETRE", 4000.0)]
        [InlineData("Feet", "Meters", "METRE", 1.2192)]
        [InlineData("Meters", "Feet", "FOOT", 13.123360)]
        [InlineData("Meters", "Mils", "mil", 157480.314961)]
        public void LengthUnitComesFromTheDisplayUnits(string units, string displayUnits, string unitName, double wallLength)
        {
            TestSupport.OpenPlant(scene =>
            {
                scene["units"] = units;
                scene["displayUnits"] = displayUnits;
            });
            string ifc = Path.Combine(_folder, "Units.ifc");

            // Wall 1 is 4 units long. Metres to millimetres gives 4000. Four feet in metres is 4 ×
            // 0.3048 = 1.2192. Four metres in feet is 4 / 0.3048 ≈ 13.12336. In mils it is 4 /
            // 0.0000254 ≈ 157480.315.
            Export(ifc, false, "Wall 1");

            using var model = IfcStore.Open(ifc, accessMode: Xbim.IO.XbimDBAccess.Read);
            Assert.Equal(unitName, model.Instances.OfType<IfcProject>().Single().UnitsInContext.LengthUnitName);
            Assert.Equal(wallLength, Coordinates(model.Instances.OfType<IfcBuildingElementProxy>().Single()).Max(p => p[0]), 6);
        }

        /// <summary>
        /// Transparency is read from the item's properties: fractions, percentages, opacity
        /// inverted, "fade" properties ignored, the highest value winning.
        /// </summary>
        [Theory]
        [InlineData("{ 'Transparency': 0.5 }", 0.5)]
        [InlineData("{ 'Transparency': '40%' }", 0.4)]
        [InlineData("{ 'Opacity': 0.8 }", 0.2)]
        [InlineData("{ 'Transparency': '20%', 'Opacity': '30%' }", 0.7)]
        [InlineData("{ 'Fade Transparency': 0.9 }", 0.0)]
        public void TransparencyIsReadFromTheProperties(string material, double transparency)
        {
            // Replaces Wall 1's Material property set with the case's JSON, so only these values
            // can give transparency.
            TestSupport.OpenPlant(scene => scene.SelectToken("models[0].children[0].children[0]")!["properties"]!["Material"] = JObject.Parse(material));
            string ifc = Path.Combine(_folder, "Transparency.ifc");

            Export(ifc, false, "Wall 1");

            using var model = IfcStore.Open(ifc, accessMode: Xbim.IO.XbimDBAccess.Read);
            var rendering = model.Instances.OfType<IfcStyledItem>()
                .Where(s => s.Item is IfcTriangulatedFaceSet)
                .SelectMany(s => s.Styles.OfType<IfcSurfaceStyle>())
                .SelectMany(s => s.Styles.OfType<IfcSurfaceStyleRendering>())
                .Single();
            // Worked cases: '40%' gives 0.4, and Opacity 0.8 gives 1 − 0.8 = 0.2. With 20%
            // transparency and 30% opacity, the candidates are 0.2 and 0.7, and 0.7 wins. The fade
            // property alone leaves 0.
            Assert.Equal(transparency, (double)rendering.Transparency!.Value, 6);
        }

        /// <summary>
        /// Selects the named items and turns the selection into IfcSelectionItem values as
        /// IfcExporterWindow.OnSelectionChanged does (one per exact COM path leading to geometry),
        /// then exports them with the window's settings as IfcExporterCommand does.
        /// </summary>
        private static void Export(string ifcPath, bool append, params string[] names)
        {
            // The items are selected in the host first because the paths are read back from the
            // document's current selection.
            StandInHost.Select(names.Select(TestSupport.Item).ToList());
            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // The selected items become the roots that GetPathContexts expands into path contexts.
            var roots = new ModelItemCollection();
            foreach (ModelItem root in document.CurrentSelection.SelectedItems)
            {
                roots.Add(root);
            }

            Type itemType = AddIn.GetType("DWGExporter.IfcSelectionItem", true);
            // The item type is only known by name here, so the typed list is built through
            // MakeGenericType.
            var items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
            int ordinal = 0;
            foreach (object pathContext in (IEnumerable)Call("GetPathContexts", roots))
            {
                // Ordinals start at 1 and are assigned before the geometry filter, so skipped
                // paths still use up a number.
                ordinal++;
                Property(pathContext, "PathOrdinal", ordinal);
                ModelItem item = ComApiBridge.ToModelItem((Autodesk.Navisworks.Api.Interop.ComApi.InwOaPath)Property(pathContext, "Path"));
                // Paths that map to no item, or have no geometry below them, give no export item.
                if (item == null || !(bool)Call("HasGeometryBelow", item))
                {
                    continue;
                }

                string identity = (string)Call("GetModelItemIdentity", item);
                // Blank parts are dropped before joining. With an empty PathIdentity, for example,
                // the key is identity|bounding box|fragment signature.
                string key = string.Join("|", new[] { identity, (string)Property(pathContext, "PathIdentity"), (string)Call("GetBoundingBoxSignature", item), (string)Property(pathContext, "FragmentSignature") }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
                // rootPaths must be an array of the path context's own runtime type to match the
                // IfcSelectionItem constructor.
                var rootPaths = Array.CreateInstance(pathContext.GetType(), 1);
                rootPaths.SetValue(pathContext, 0);
                items.Add(Activator.CreateInstance(itemType, item, identity, Call("GetFullTreePath", item), Call("GetPreferredName", item), Call("GetSourceModelName", item), rootPaths, key));
            }

            document.CurrentSelection.Clear();

            Type settingsManager = AddIn.GetType("DWGExporter.IfcExporterSettingsManager", true);
            // The saved exporter settings are used as the window would use them, with only the
            // append flag overridden.
            object settings = settingsManager.GetMethod("Load")!.Invoke(null, null);
            Property(settings, "AppendToExistingIfcIfSamePath", append);
            Type service = AddIn.GetType("DWGExporter.IfcExportService", true);
            try
            {
                service.GetMethod("Export")!.Invoke(Activator.CreateInstance(service, settings), new object?[] { items, ifcPath, null });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the service's own exception, so Assert.Throws sees
                // InvalidOperationException and not the reflection wrapper.
                throw ex.InnerException!;
            }
        }

        private static object Call(string method, object argument)
        {
            // The method is looked up by the argument's runtime type and invoked as a static
            // method.
            return Utilities.GetMethod(method, new[] { argument.GetType() })!.Invoke(null, new[] { argument });
        }

        /// <summary>
        /// Reads a property of an add-in object, or sets it when a value is given.
        /// </summary>
        private static object Property(object target, string property, object? value = null)
        {
            // A null value means read only, so this helper cannot set a property to null. A false
            // bool is not null and is written.
            PropertyInfo info = target.GetType().GetProperty(property)!;
            if (value != null)
            {
                info.SetValue(target, value);
            }

            return info.GetValue(target);
        }

        private static IEnumerable<IfcTriangulatedFaceSet> FaceSets(IfcBuildingElementProxy element)
        {
            return element.Representation.Representations.SelectMany(r => r.Items).OfType<IfcTriangulatedFaceSet>();
        }

        private static IEnumerable<double[]> Coordinates(IfcBuildingElementProxy element)
        {
            // Each coordinate goes through its text form and is parsed with the invariant culture,
            // so a comma-decimal culture cannot change the values.
            return FaceSets(element).SelectMany(f => f.Coordinates.CoordList)
                .Select(point => point.Select(c => double.Parse(c.ToString(), System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }

        private static (double, double, double) Colour(IfcStore model, IfcBuildingElementProxy element)
        {
            var faceSet = FaceSets(element).First();
            // Expects exactly one styled item for the first face set, with one surface style and
            // one rendering; Single throws otherwise.
            var colour = model.Instances.OfType<IfcStyledItem>().Single(s => s.Item == faceSet)
                .Styles.OfType<IfcSurfaceStyle>().Single().Styles.OfType<IfcSurfaceStyleRendering>().Single().SurfaceColour;
            return (Math.Round(colour.Red, 3), Math.Round(colour.Green, 3), Math.Round(colour.Blue, 3));
        }

        private static Dictionary<string, Dictionary<string, string>> Properties(IfcStore model, IfcBuildingElementProxy element)
        {
            // Keys are property set names, and each value maps property names to the nominal
            // value's text. A repeated name makes ToDictionary throw.
            return model.Instances.OfType<IfcRelDefinesByProperties>()
                .Where(r => r.RelatedObjects.Contains(element))
                .Select(r => (IfcPropertySet)r.RelatingPropertyDefinition)
                .ToDictionary(p => p.Name.ToString(), p => p.HasProperties.OfType<IfcPropertySingleValue>().ToDictionary(v => v.Name.ToString(), v => v.NominalValue.ToString()));
        }
    }
}

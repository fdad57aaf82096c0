// Stand-in for the Navisworks host API: reads the plain JSON scene file that stands in for a
// loaded Navisworks document.
//
// Scene file format (all lengths and coordinates in the document units):
// {
//   "units": "Millimeters",            required: a Units name (Meters, Centimeters, Millimeters, Feet, ...)
//   "displayUnits": "Meters",          optional: LcOaUnitProps.GetLinearUnitPref (default: "units")
//   "displayFormat": "DecimalUnits",   optional: LcOaUnitProps.GetLinearFormatPref (default DecimalUnits)
//   "upVector": [0, 0, 1],             optional: Document.UpVector (default: zero vector, meaning unset)
//   "frontVector": [0, -1, 0],         optional: Document.FrontVector (default: zero vector)
//   "options": { "interface.selection.resolution": "RoamerGUI_PickResolution:4" },
//                                      optional: global options (named constants) set on opening
//   "models": [ item, ... ],           required, at least one: each entry is a model's root item;
//                                      its "file" names the model (default: its "name")
//   "selectionSets": [ saved, ... ],   optional: children of the selection sets root
//   "savedViewpoints": [ saved, ... ], optional: children of the saved viewpoints root
//   "sectionBox": { "min": [x, y, z], "max": [x, y, z] },
//                                      optional: the view's section box (View.GetClippingPlanes)
//   "selection": [ "Wall 1", ... ]     optional: display names of the items selected on opening
// }
// item:
// {
//   "name": "Wall 1",                  required: DisplayName
//   "guid": "0b4f...",                 optional: InstanceGuid (default Guid.Empty)
//   "hidden": true,                    optional: hides the item and everything below it
//   "color": [0.8, 0.2, 0.2],          optional: ActiveColor, channels 0..1 (default [1, 1, 1])
//   "transparency": 0.25,              optional: 0..1, the vertex colours' alpha is 1 - transparency
//   "properties": { "Item": { "Name": "Wall 1", "Length": { "type": "length", "value": 2500 } } },
//                                      optional: categories, then properties, in file order
//   "fragments": [ fragment, ... ],    optional: the item's own geometry
//   "children": [ item, ... ]          optional
// }
// property value: a JSON string (display string), an integer (Int32), another number (Double),
//   true/false (Boolean), null (none), or { "type": T, "value": V } with T one of
//   string, identifier, double, length, area, volume, angle, int, bool, datetime (ISO 8601 text),
//   constant (name text), point2d ([x, y]), point3d ([x, y, z]), none.
// fragment:
// {
//   "transform": [16 numbers],         optional local-to-world matrix for row vectors,
//                                      p' = [x y z 1] . M, translation in elements 12..14
//                                      (default identity)
//   "vertices": [[x, y, z], ...],      local coordinates
//   "triangles": [[i, j, k], ...],     0-based vertex indices
//   "lines": [[i, j], ...],            optional
//   "points": [i, ...],                optional
//   "box": [[minX, minY, minZ], [maxX, maxY, maxZ]],
//                                      instead of vertices/triangles: a closed box of 12 triangles
//   "color": [r, g, b]                 optional: the fragment's vertex colour (default: the item's)
// }
// saved: { "name": "Set 1" } for a set or viewpoint, { "name": "Folder", "children": [ saved, ... ] }
//   for a folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api.Interop;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// Builds a <see cref="Document"/> from a scene file (format above). A mistake in the file
    /// throws <see cref="InvalidDataException"/>, naming the JSON path where it can.
    /// </summary>
    internal static class SceneLoader
    {
        private static readonly int[] BoxTriangles =
        {
            0, 2, 1, 1, 2, 3,
            4, 5, 6, 5, 7, 6,
            0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7,
            0, 4, 2, 2, 4, 6,
            1, 3, 5, 3, 7, 5
        };

        internal static Document Load(string path)
        {
            try
            {
                return Parse(path);
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException
                                       || ex is InvalidCastException || ex is OverflowException)
            {
                throw new InvalidDataException("Scene file '" + path + "' is invalid: " + ex.Message, ex);
            }
        }

        private static Document Parse(string path)
        {
            JObject scene;
            using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
            {
                scene = JObject.Load(reader);
            }

            Units units = ParseEnum<Units>(scene["units"] ?? throw Error(scene, "\"units\" is required"));
            Units displayUnits = scene["displayUnits"] == null ? units : ParseEnum<Units>(scene["displayUnits"]);
            LcOaUnitLinearDisplayFormat displayFormat = scene["displayFormat"] == null
                ? LcOaUnitLinearDisplayFormat.DecimalUnits
                : ParseEnum<LcOaUnitLinearDisplayFormat>(scene["displayFormat"]);

            var modelTokens = scene["models"] as JArray;
            if (modelTokens == null || modelTokens.Count == 0)
            {
                throw Error(scene, "\"models\" must list at least one model");
            }

            int nextHashCode = 1;
            var models = new List<Model>();
            foreach (JToken modelToken in modelTokens)
            {
                ModelItem root = ParseItem(modelToken, ref nextHashCode);
                var model = new Model((string)modelToken["file"] ?? root.DisplayName, root, models.Count);
                foreach (ModelItem item in root.DescendantsAndSelf)
                {
                    item.Model = model;
                }

                models.Add(model);
            }

            var document = new Document(
                units,
                models,
                ParseSavedRoot(scene["selectionSets"]),
                ParseSavedRoot(scene["savedViewpoints"]),
                ParseSectionBox(scene["sectionBox"]),
                ParseVector(scene["upVector"]),
                ParseVector(scene["frontVector"]),
                displayUnits,
                displayFormat);

            SetOptions(scene["options"]);
            document.CurrentSelection.Replace(FindItems(document, scene["selection"]));
            return document;
        }

        private static ModelItem ParseItem(JToken token, ref int nextHashCode)
        {
            string name = (string)token["name"] ?? throw Error(token, "an item needs a \"name\"");
            Guid guid = token["guid"] == null ? Guid.Empty : Guid.Parse((string)token["guid"]);
            var item = new ModelItem(name, guid, (bool?)token["hidden"] ?? false, ParseCategories(token["properties"]), nextHashCode++);

            double[] color = token["color"] == null ? new[] { 1.0, 1.0, 1.0 } : Numbers(token["color"], 3);
            double transparency = (double?)token["transparency"] ?? 0.0;
            if (token["fragments"] is JArray fragments && fragments.Count > 0)
            {
                var parsed = fragments.Select(f => ParseFragment(f, color, transparency)).ToList();
                item.Geometry = new ModelGeometry(new Color(color[0], color[1], color[2]), parsed);
            }

            foreach (JToken child in token["children"] ?? new JArray())
            {
                item.AddChild(ParseItem(child, ref nextHashCode));
            }

            return item;
        }

        private static PropertyCategoryCollection ParseCategories(JToken token)
        {
            var categories = new List<PropertyCategory>();
            foreach (JProperty category in (token as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var properties = new List<DataProperty>();
                foreach (JProperty property in ((JObject)category.Value).Properties())
                {
                    properties.Add(new DataProperty(property.Name, ParseValue(property.Value)));
                }

                categories.Add(new PropertyCategory(category.Name, new DataPropertyCollection(properties)));
            }

            return new PropertyCategoryCollection(categories);
        }

        private static VariantData ParseValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.String:
                    return new VariantData(VariantKind.DisplayString, (string)token);
                case JTokenType.Integer:
                    return new VariantData(VariantKind.Int32, (int)token);
                case JTokenType.Float:
                    return new VariantData(VariantKind.Double, (double)token);
                case JTokenType.Boolean:
                    return new VariantData(VariantKind.Boolean, (bool)token);
                case JTokenType.Null:
                    return new VariantData(VariantKind.None, null);
                case JTokenType.Object:
                    break;
                default:
                    throw Error(token, "unsupported property value");
            }

            JToken value = token["value"];
            switch ((string)token["type"])
            {
                case "string":
                    return new VariantData(VariantKind.DisplayString, (string)value);
                case "identifier":
                    return new VariantData(VariantKind.IdentifierString, (string)value);
                case "double":
                    return new VariantData(VariantKind.Double, (double)value);
                case "length":
                    return new VariantData(VariantKind.DoubleLength, (double)value);
                case "area":
                    return new VariantData(VariantKind.DoubleArea, (double)value);
                case "volume":
                    return new VariantData(VariantKind.DoubleVolume, (double)value);
                case "angle":
                    return new VariantData(VariantKind.DoubleAngle, (double)value);
                case "int":
                    return new VariantData(VariantKind.Int32, (int)value);
                case "bool":
                    return new VariantData(VariantKind.Boolean, (bool)value);
                case "datetime":
                    return new VariantData(VariantKind.DateTime, DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
                case "constant":
                    return new VariantData(VariantKind.NamedConstant, new NamedConstant((string)value));
                case "point2d":
                    double[] p2 = Numbers(value, 2);
                    return new VariantData(VariantKind.Point2D, new Point2D(p2[0], p2[1]));
                case "point3d":
                    double[] p3 = Numbers(value, 3);
                    return new VariantData(VariantKind.Point3D, new Point3D(p3[0], p3[1], p3[2]));
                case "none":
                    return new VariantData(VariantKind.None, null);
                default:
                    throw Error(token, "unknown property \"type\"");
            }
        }

        private static ComFragment ParseFragment(JToken token, double[] itemColor, double transparency)
        {
            double[] matrix = token["transform"] == null
                ? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }
                : Numbers(token["transform"], 16);
            double[] color = token["color"] == null ? itemColor : Numbers(token["color"], 3);

            float[] vertices;
            int[] triangles;
            if (token["box"] != null)
            {
                double[] min = Numbers(token["box"][0], 3);
                double[] max = Numbers(token["box"][1], 3);
                vertices = new float[24];
                for (int corner = 0; corner < 8; corner++)
                {
                    vertices[corner * 3] = (float)((corner & 1) == 0 ? min[0] : max[0]);
                    vertices[(corner * 3) + 1] = (float)((corner & 2) == 0 ? min[1] : max[1]);
                    vertices[(corner * 3) + 2] = (float)((corner & 4) == 0 ? min[2] : max[2]);
                }

                triangles = (int[])BoxTriangles.Clone();
            }
            else
            {
                vertices = (token["vertices"] ?? new JArray()).SelectMany(v => Numbers(v, 3)).Select(c => (float)c).ToArray();
                triangles = Indexes(token["triangles"], 3, vertices.Length / 3);
            }

            int[] lines = Indexes(token["lines"], 2, vertices.Length / 3);
            int[] points = Indexes(token["points"], 1, vertices.Length / 3);
            return new ComFragment(vertices, triangles, lines, points, matrix, PackArgb(color, transparency));
        }

        private static int[] Indexes(JToken token, int perPrimitive, int vertexCount)
        {
            var indexes = new List<int>();
            foreach (JToken primitive in token ?? new JArray())
            {
                IEnumerable<JToken> values = perPrimitive == 1 ? new[] { primitive } : (IEnumerable<JToken>)primitive;
                List<int> one = values.Select(v => (int)v).ToList();
                if (one.Count != perPrimitive || one.Any(i => i < 0 || i >= vertexCount))
                {
                    throw Error(primitive, "needs " + perPrimitive + " vertex index(es) in 0.." + (vertexCount - 1));
                }

                indexes.AddRange(one);
            }

            return indexes.ToArray();
        }

        private static int PackArgb(double[] color, double transparency)
        {
            int Channel(double value) => (int)Math.Round(Math.Max(0, Math.Min(1, value)) * 255);
            return (Channel(1 - transparency) << 24) | (Channel(color[0]) << 16) | (Channel(color[1]) << 8) | Channel(color[2]);
        }

        private static FolderItem ParseSavedRoot(JToken token)
        {
            var root = new FolderItem(string.Empty);
            foreach (JToken entry in token ?? new JArray())
            {
                root.Children.Add(ParseSaved(entry));
            }

            return root;
        }

        private static SavedItem ParseSaved(JToken token)
        {
            string name = (string)token["name"] ?? throw Error(token, "a saved item needs a \"name\"");
            if (token["children"] == null)
            {
                return new SavedItem(name);
            }

            var folder = new FolderItem(name);
            foreach (JToken child in token["children"])
            {
                folder.Children.Add(ParseSaved(child));
            }

            return folder;
        }

        private static string ParseSectionBox(JToken token)
        {
            if (token == null)
            {
                return string.Empty;
            }

            var box = new JArray(new JArray(Numbers(token["min"], 3)), new JArray(Numbers(token["max"], 3)));
            var clipping = new JObject
            {
                ["Enabled"] = true,
                ["OrientedBox"] = new JObject { ["Box"] = box }
            };
            return clipping.ToString(Formatting.None);
        }

        private static Vector3D ParseVector(JToken token)
        {
            double[] v = token == null ? new double[3] : Numbers(token, 3);
            return new Vector3D(v[0], v[1], v[2]);
        }

        private static void SetOptions(JToken token)
        {
            foreach (JProperty option in (token as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                using (var optionLock = new LcUOptionLock())
                {
                    LcUOption.GetRoot(optionLock).SetName(option.Name, new NamedConstant((string)option.Value));
                }
            }
        }

        private static List<ModelItem> FindItems(Document document, JToken token)
        {
            var found = new List<ModelItem>();
            foreach (JToken name in token ?? new JArray())
            {
                List<ModelItem> matches = document.Models
                    .SelectMany(m => m.RootItem.DescendantsAndSelf)
                    .Where(item => item.DisplayName == (string)name)
                    .ToList();
                if (matches.Count == 0)
                {
                    throw Error(name, "no item is named \"" + name + "\"");
                }

                found.AddRange(matches);
            }

            return found;
        }

        private static double[] Numbers(JToken token, int count)
        {
            if (!(token is JArray array) || array.Count != count)
            {
                throw Error(token, "expected " + count + " numbers");
            }

            return array.Select(v => (double)v).ToArray();
        }

        private static T ParseEnum<T>(JToken token)
            where T : struct
        {
            if (!Enum.TryParse((string)token, true, out T value) || !Enum.IsDefined(typeof(T), value))
            {
                throw Error(token, "unknown " + typeof(T).Name + " value");
            }

            return value;
        }

        private static InvalidDataException Error(JToken token, string message)
        {
            return new InvalidDataException("Scene file, at '" + (token?.Path ?? "?") + "': " + message + ".");
        }
    }
}

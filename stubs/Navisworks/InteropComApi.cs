// Stand-in for the Navisworks host API: the COM interop side (paths, nodes, fragments, transforms,
// boxes, simple-primitive callbacks) through which the add-ins read geometry. Arrays handed out
// are 1-based, as COM arrays are.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    /// <summary>
    /// Which per-vertex data <see cref="InwOaFragment3.GenerateSimplePrimitives"/> fills in.
    /// </summary>
    public enum nwEVertexProperty
    {
        /// <summary>Coordinates only; a vertex's color is null.</summary>
        eNONE = 0,

        /// <summary>Coordinates and colour.</summary>
        eCOLOR = 1
    }

    /// <summary>
    /// Identity of a COM object: process, id and handle. Ids and handles are non-zero and unique
    /// to each object.
    /// </summary>
    public interface InwBase
    {
        /// <summary>Owning process number (always 0 here).</summary>
        int nwProcess { get; }

        /// <summary>Object id.</summary>
        int nwID { get; }

        /// <summary>Object handle.</summary>
        int nwHandle { get; }
    }

    /// <summary>
    /// A path from a model's root to one item.
    /// </summary>
    public interface InwOaPath : InwBase
    {
    }

    /// <summary>
    /// A path with access to its nodes and to the item's geometry fragments.
    /// </summary>
    public interface InwOaPath3 : InwOaPath
    {
        /// <summary>The <see cref="InwOaNode"/> objects from the model root down to the item.</summary>
        IEnumerable Nodes();

        /// <summary>The <see cref="InwOaFragment3"/> objects of the item's own geometry.</summary>
        IEnumerable Fragments();
    }

    /// <summary>
    /// One node of a path.
    /// </summary>
    public interface InwOaNode : InwBase
    {
        /// <summary>The node's name (the item's display name).</summary>
        string ObjectName { get; }
    }

    /// <summary>
    /// One fragment of an item's geometry: primitives in local coordinates plus a local-to-world
    /// transform.
    /// </summary>
    public interface InwOaFragment3 : InwBase
    {
        /// <summary>
        /// Calls <paramref name="callback"/> synchronously once per triangle, line and point, with
        /// vertices in local coordinates.
        /// </summary>
        void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback);

        /// <summary>The local-to-world transform.</summary>
        InwLTransform3f GetLocalToWorldMatrix();

        /// <summary>World box (document units) of the transformed primitives.</summary>
        InwLBox3f GetWorldBox();

        /// <summary>True when the transform mirrors (negative determinant).</summary>
        bool IsTransformReverses { get; }

        /// <summary>The geometry object the fragment draws; an <see cref="InwBase"/>.</summary>
        object Geometry { get; }
    }

    /// <summary>
    /// A primitive's vertex.
    /// </summary>
    public interface InwSimpleVertex
    {
        /// <summary>A 1-based array of 3 floats: x, y, z in local fragment coordinates.</summary>
        object coord { get; }

        /// <summary>
        /// With eCOLOR a 1-based array of 4 floats: red, green, blue and alpha in 0..1
        /// (alpha = 1 - transparency); with eNONE null.
        /// </summary>
        object color { get; }
    }

    /// <summary>
    /// Receives primitives from <see cref="InwOaFragment3.GenerateSimplePrimitives"/>.
    /// </summary>
    public interface InwSimplePrimitivesCB
    {
        /// <summary>One triangle.</summary>
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);

        /// <summary>One line segment.</summary>
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);

        /// <summary>One point.</summary>
        void Point(InwSimpleVertex v1);

        /// <summary>One snap point.</summary>
        void SnapPoint(InwSimpleVertex v1);
    }

    /// <summary>
    /// A 4x4 transform for row vectors: p' = [x y z 1] · M, translation in elements 12..14.
    /// </summary>
    public class InwLTransform3f
    {
        private readonly double[] _matrix;

        internal InwLTransform3f(double[] matrix)
        {
            _matrix = matrix;
        }

        /// <summary>A fresh 1-based array of the 16 elements (double), row by row.</summary>
        public object Matrix
        {
            get
            {
                Array array = Array.CreateInstance(typeof(double), new[] { 16 }, new[] { 1 });
                for (int i = 0; i < 16; i++)
                {
                    array.SetValue(_matrix[i], i + 1);
                }

                return array;
            }
        }
    }

    /// <summary>
    /// An axis-aligned box.
    /// </summary>
    public class InwLBox3f
    {
        internal InwLBox3f(InwLPos3f min, InwLPos3f max, bool isEmpty)
        {
            min_pos = min;
            max_pos = max;
            IsEmpty = isEmpty;
        }

        /// <summary>True when nothing lies in the box.</summary>
        public bool IsEmpty { get; }

        /// <summary>Smallest corner.</summary>
        public InwLPos3f min_pos { get; }

        /// <summary>Largest corner.</summary>
        public InwLPos3f max_pos { get; }
    }

    /// <summary>
    /// A position.
    /// </summary>
    public class InwLPos3f
    {
        internal InwLPos3f(double x, double y, double z)
        {
            data1 = x;
            data2 = y;
            data3 = z;
        }

        /// <summary>X.</summary>
        public double data1 { get; }

        /// <summary>Y.</summary>
        public double data2 { get; }

        /// <summary>Z.</summary>
        public double data3 { get; }
    }

    /// <summary>
    /// The COM view of a set of model items.
    /// </summary>
    public class InwOpSelection
    {
        private readonly List<ModelItem> _items;

        internal InwOpSelection(IEnumerable<ModelItem> items)
        {
            _items = items.Where(item => item != null).Distinct().ToList();
        }

        /// <summary>One <see cref="InwOaPath3"/> per item, in collection order.</summary>
        public IEnumerable Paths()
        {
            return _items.Select(item => (object)item.ComPath).ToList();
        }

        /// <summary>The same paths as <see cref="Paths"/>: every item counts as hit.</summary>
        public IEnumerable HitPaths()
        {
            return Paths();
        }
    }

    /// <summary>
    /// Hands out the non-zero ids and handles of COM objects.
    /// </summary>
    internal static class ComIds
    {
        private static int _last;

        internal static int Next()
        {
            return Interlocked.Increment(ref _last);
        }
    }

    /// <summary>
    /// Runtime class of an item's path. nwID, nwHandle and ArrayData are read by reflection.
    /// </summary>
    internal sealed class ComPath : InwOaPath3
    {
        internal ComPath(ModelItem item)
        {
            Item = item;
            nwID = ComIds.Next();
            nwHandle = ComIds.Next();
        }

        internal ModelItem Item { get; }

        public int nwProcess => 0;

        public int nwID { get; }

        public int nwHandle { get; }

        /// <summary>
        /// 1-based int array: the model's index in the document, then each item's index among its
        /// siblings from the root down; a descendant's array starts with its ancestor's.
        /// </summary>
        public object ArrayData
        {
            get
            {
                var indexes = new List<int>();
                for (ModelItem current = Item; current != null; current = current.Parent)
                {
                    indexes.Insert(0, current.Parent == null ? Item.Model.Index : current.IndexInParent);
                }

                Array array = Array.CreateInstance(typeof(int), new[] { indexes.Count }, new[] { 1 });
                for (int i = 0; i < indexes.Count; i++)
                {
                    array.SetValue(indexes[i], i + 1);
                }

                return array;
            }
        }

        public IEnumerable Nodes()
        {
            var nodes = new List<object>();
            for (ModelItem current = Item; current != null; current = current.Parent)
            {
                nodes.Insert(0, current.ComNode);
            }

            return nodes;
        }

        public IEnumerable Fragments()
        {
            return Item.Geometry == null ? new List<object>() : Item.Geometry.Fragments.Cast<object>().ToList();
        }
    }

    /// <summary>
    /// Runtime class of a path node (one per item).
    /// </summary>
    internal sealed class ComNode : InwOaNode
    {
        private readonly ModelItem _item;

        internal ComNode(ModelItem item)
        {
            _item = item;
            nwID = ComIds.Next();
            nwHandle = ComIds.Next();
        }

        public string ObjectName => _item.DisplayName;

        public int nwProcess => 0;

        public int nwID { get; }

        public int nwHandle { get; }
    }

    /// <summary>
    /// Runtime class of the geometry a fragment draws.
    /// </summary>
    internal sealed class ComGeometry : InwBase
    {
        internal ComGeometry()
        {
            nwID = ComIds.Next();
            nwHandle = ComIds.Next();
        }

        public int nwProcess => 0;

        public int nwID { get; }

        public int nwHandle { get; }
    }

    /// <summary>
    /// Runtime class of a vertex handed to a callback.
    /// </summary>
    internal sealed class ComVertex : InwSimpleVertex
    {
        internal ComVertex(object coord, object color)
        {
            this.coord = coord;
            this.color = color;
        }

        public object coord { get; }

        public object color { get; }
    }

    /// <summary>
    /// Runtime class of a fragment: local vertices (float), primitive index lists, the
    /// local-to-world matrix and the packed ARGB colour its vertices carry.
    /// </summary>
    internal sealed class ComFragment : InwOaFragment3
    {
        private readonly float[] _vertices;
        private readonly int[] _triangles;
        private readonly int[] _lines;
        private readonly int[] _points;
        private readonly double[] _matrix;
        private readonly int _packedColor;

        internal ComFragment(float[] vertices, int[] triangles, int[] lines, int[] points, double[] matrix, int packedColor)
        {
            _vertices = vertices;
            _triangles = triangles;
            _lines = lines;
            _points = points;
            _matrix = matrix;
            _packedColor = packedColor;
            Geometry = new ComGeometry();
            nwID = ComIds.Next();
            nwHandle = ComIds.Next();
        }

        public int nwProcess => 0;

        public int nwID { get; }

        public int nwHandle { get; }

        public object Geometry { get; }

        public bool IsTransformReverses
        {
            get
            {
                double[] m = _matrix;
                double det = m[0] * (m[5] * m[10] - m[6] * m[9])
                           - m[1] * (m[4] * m[10] - m[6] * m[8])
                           + m[2] * (m[4] * m[9] - m[5] * m[8]);
                return det < 0;
            }
        }

        internal int PrimitiveCount => (_triangles.Length / 3) + (_lines.Length / 2) + _points.Length;

        public void GenerateSimplePrimitives(nwEVertexProperty vertexProperties, InwSimplePrimitivesCB callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }

            bool withColor = vertexProperties == nwEVertexProperty.eCOLOR;
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                callback.Triangle(Vertex(_triangles[i], withColor), Vertex(_triangles[i + 1], withColor), Vertex(_triangles[i + 2], withColor));
            }

            for (int i = 0; i + 1 < _lines.Length; i += 2)
            {
                callback.Line(Vertex(_lines[i], withColor), Vertex(_lines[i + 1], withColor));
            }

            foreach (int index in _points)
            {
                callback.Point(Vertex(index, withColor));
            }
        }

        public InwLTransform3f GetLocalToWorldMatrix()
        {
            return new InwLTransform3f(_matrix);
        }

        public InwLBox3f GetWorldBox()
        {
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            GrowWorldBounds(min, max);
            if (min[0] > max[0])
            {
                return new InwLBox3f(new InwLPos3f(0, 0, 0), new InwLPos3f(0, 0, 0), true);
            }

            return new InwLBox3f(new InwLPos3f(min[0], min[1], min[2]), new InwLPos3f(max[0], max[1], max[2]), false);
        }

        /// <summary>
        /// Widens the bounds by every vertex a primitive uses, transformed to world coordinates.
        /// </summary>
        internal void GrowWorldBounds(double[] min, double[] max)
        {
            foreach (int index in _triangles.Concat(_lines).Concat(_points))
            {
                double[] p = ToWorld(index);
                for (int axis = 0; axis < 3; axis++)
                {
                    min[axis] = Math.Min(min[axis], p[axis]);
                    max[axis] = Math.Max(max[axis], p[axis]);
                }
            }
        }

        private double[] ToWorld(int index)
        {
            double x = _vertices[index * 3];
            double y = _vertices[(index * 3) + 1];
            double z = _vertices[(index * 3) + 2];
            double[] m = _matrix;
            return new[]
            {
                (x * m[0]) + (y * m[4]) + (z * m[8]) + m[12],
                (x * m[1]) + (y * m[5]) + (z * m[9]) + m[13],
                (x * m[2]) + (y * m[6]) + (z * m[10]) + m[14]
            };
        }

        private ComVertex Vertex(int index, bool withColor)
        {
            Array coord = Array.CreateInstance(typeof(float), new[] { 3 }, new[] { 1 });
            coord.SetValue(_vertices[index * 3], 1);
            coord.SetValue(_vertices[(index * 3) + 1], 2);
            coord.SetValue(_vertices[(index * 3) + 2], 3);

            Array color = null;
            if (withColor)
            {
                color = Array.CreateInstance(typeof(float), new[] { 4 }, new[] { 1 });
                for (int channel = 0; channel < 4; channel++)
                {
                    // Red, green and blue sit at bits 16, 8 and 0, alpha at bit 24.
                    int shift = channel == 3 ? 24 : 16 - (channel * 8);
                    color.SetValue(((_packedColor >> shift) & 0xFF) / 255f, channel + 1);
                }
            }

            return new ComVertex(coord, color);
        }
    }
}

using System;
using System.Collections.Generic;
using g4;

namespace CustomTabSample
{
    /// <summary>
    /// Clips triangle meshes to the section box, an axis-aligned box given by its bounds on each
    /// axis (in the same units as the mesh, mm in the export). Points on a face of the box count
    /// as inside. Neither method changes the mesh it is given.
    /// </summary>
    public static class MeshClipperManual
    {
        /// <summary>
        /// True when every live vertex of <paramref name="mesh"/> lies inside the box or on its
        /// faces, so the mesh can be exported without clipping. An empty mesh counts as contained.
        /// </summary>
        public static bool IsFullyContainedInAabb(
            DMesh3 mesh,
            double minX, double maxX,
            double minY, double maxY,
            double minZ, double maxZ)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }

            var box = new ClipBox(minX, maxX, minY, maxY, minZ, maxZ);
            foreach (int vid in mesh.VertexIndices())
            {
                if (!box.Contains(mesh.GetVertex(vid)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a new mesh holding the part of <paramref name="mesh"/> inside the box. Triangles
        /// wholly inside are copied, triangles wholly outside are dropped, and triangles that cross
        /// a face are cut at it: each is clipped as a polygon against the six face planes in turn
        /// (Sutherland–Hodgman) and the remaining convex polygon is split into a fan of triangles
        /// that keeps the original winding. Neighbouring triangles share their vertices in the
        /// result, also the new ones on the cut edges; vertex ids of the result have no gaps. The
        /// input mesh is left as it was.
        /// </summary>
        public static DMesh3 ClipMeshToAABB_Debug(
            DMesh3 mesh,
            double minX, double maxX,
            double minY, double maxY,
            double minZ, double maxZ)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }

            var clipper = new Clipper(mesh, new ClipBox(minX, maxX, minY, maxY, minZ, maxZ));
            foreach (int tid in mesh.TriangleIndices())
            {
                clipper.AddTriangle(mesh.GetTriangle(tid));
            }

            return clipper.Result;
        }

        /// <summary>
        /// The box as six half-spaces. Plane p works on axis p / 2; even planes keep
        /// coordinate &gt;= min, odd planes keep coordinate &lt;= max.
        /// </summary>
        private readonly struct ClipBox
        {
            private readonly double[] _min;
            private readonly double[] _max;

            public ClipBox(double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
            {
                _min = new[] { minX, minY, minZ };
                _max = new[] { maxX, maxY, maxZ };
            }

            /// <summary>
            /// Signed distance of <paramref name="v"/> from plane <paramref name="plane"/>,
            /// positive on the kept side, 0 on the plane.
            /// </summary>
            public double Distance(Vector3d v, int plane)
            {
                int axis = plane / 2;
                return plane % 2 == 0
                    ? Coord(v, axis) - _min[axis]
                    : _max[axis] - Coord(v, axis);
            }

            public double Bound(int plane)
            {
                return plane % 2 == 0 ? _min[plane / 2] : _max[plane / 2];
            }

            public bool Contains(Vector3d v)
            {
                for (int plane = 0; plane < 6; plane++)
                {
                    if (!(Distance(v, plane) >= 0))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Moves each coordinate into the box; used only on points already clipped, where it
            /// removes rounding error of the cut.
            /// </summary>
            public Vector3d Clamp(Vector3d v)
            {
                return new Vector3d(
                    Math.Min(Math.Max(v.x, _min[0]), _max[0]),
                    Math.Min(Math.Max(v.y, _min[1]), _max[1]),
                    Math.Min(Math.Max(v.z, _min[2]), _max[2]));
            }
        }

        /// <summary>
        /// Builds the clipped mesh. Every polygon corner is a node: a source vertex, or the point
        /// where the segment between two nodes crosses a plane. Nodes are keyed by that origin, so
        /// two triangles that cut the same edge get the same node and the same result vertex, and
        /// distinct source vertices are never merged. Result vertices are made only for nodes that
        /// end up in a triangle.
        /// </summary>
        private sealed class Clipper
        {
            private readonly DMesh3 _source;
            private readonly ClipBox _box;
            private readonly List<Vector3d> _nodePositions = new List<Vector3d>();
            private readonly List<int> _nodeResultIds = new List<int>();
            private readonly Dictionary<int, int> _sourceVertexNodes = new Dictionary<int, int>();
            private readonly Dictionary<(int, int, int), int> _cutNodes = new Dictionary<(int, int, int), int>();
            private List<int> _polygon = new List<int>(9);
            private List<int> _next = new List<int>(9);

            public Clipper(DMesh3 source, ClipBox box)
            {
                _source = source;
                _box = box;
            }

            public DMesh3 Result { get; } = new DMesh3(true, false, false, false);

            public void AddTriangle(Index3i t)
            {
                _polygon.Clear();
                _polygon.Add(SourceNode(t.a));
                _polygon.Add(SourceNode(t.b));
                _polygon.Add(SourceNode(t.c));

                bool inside = true;
                for (int plane = 0; plane < 6; plane++)
                {
                    double da = _box.Distance(_nodePositions[_polygon[0]], plane);
                    double db = _box.Distance(_nodePositions[_polygon[1]], plane);
                    double dc = _box.Distance(_nodePositions[_polygon[2]], plane);
                    // All three corners beyond one face: nothing of the triangle is in the box.
                    if (da < 0 && db < 0 && dc < 0)
                    {
                        return;
                    }

                    inside &= da >= 0 && db >= 0 && dc >= 0;
                }

                if (!inside)
                {
                    for (int plane = 0; plane < 6 && _polygon.Count >= 3; plane++)
                    {
                        ClipPolygon(plane);
                    }
                }

                for (int i = 1; i + 1 < _polygon.Count; i++)
                {
                    EmitTriangle(_polygon[0], _polygon[i], _polygon[i + 1], checkArea: !inside);
                }
            }

            /// <summary>
            /// One Sutherland–Hodgman step: keeps the part of the polygon on the kept side of
            /// <paramref name="plane"/>. A cut point is added only where an edge goes strictly
            /// from one side to the other, so a corner lying on the plane is never doubled.
            /// </summary>
            private void ClipPolygon(int plane)
            {
                _next.Clear();
                int count = _polygon.Count;
                int start = _polygon[count - 1];
                double dStart = _box.Distance(_nodePositions[start], plane);
                for (int i = 0; i < count; i++)
                {
                    int end = _polygon[i];
                    double dEnd = _box.Distance(_nodePositions[end], plane);
                    if ((dStart > 0 && dEnd < 0) || (dStart < 0 && dEnd > 0))
                    {
                        _next.Add(CutNode(start, end, plane));
                    }

                    if (dEnd >= 0)
                    {
                        _next.Add(end);
                    }

                    start = end;
                    dStart = dEnd;
                }

                var swap = _polygon;
                _polygon = _next;
                _next = swap;
            }

            private int SourceNode(int vid)
            {
                if (!_sourceVertexNodes.TryGetValue(vid, out int node))
                {
                    node = AddNode(_source.GetVertex(vid));
                    _sourceVertexNodes[vid] = node;
                }

                return node;
            }

            /// <summary>
            /// The node where the segment between nodes a and b crosses the plane. It is computed
            /// once, from the lower node id, and lies exactly on the plane.
            /// </summary>
            private int CutNode(int a, int b, int plane)
            {
                if (a > b)
                {
                    int swap = a;
                    a = b;
                    b = swap;
                }

                var key = (a, b, plane);
                if (_cutNodes.TryGetValue(key, out int node))
                {
                    return node;
                }

                Vector3d pa = _nodePositions[a];
                Vector3d pb = _nodePositions[b];
                double da = _box.Distance(pa, plane);
                double db = _box.Distance(pb, plane);
                double t = da / (da - db);
                Vector3d p = pa + t * (pb - pa);
                p = WithCoord(p, plane / 2, _box.Bound(plane));

                node = AddNode(p);
                _cutNodes[key] = node;
                return node;
            }

            private int AddNode(Vector3d position)
            {
                _nodePositions.Add(position);
                _nodeResultIds.Add(-1);
                return _nodePositions.Count - 1;
            }

            private void EmitTriangle(int n0, int n1, int n2, bool checkArea)
            {
                // A cut very close to a corner can round onto it; such slivers have no area and
                // are left out. Triangles copied whole are kept as they are.
                if (checkArea && HasNoArea(_nodePositions[n0], _nodePositions[n1], _nodePositions[n2]))
                {
                    return;
                }

                Result.AppendTriangle(ResultVertex(n0), ResultVertex(n1), ResultVertex(n2));
            }

            private int ResultVertex(int node)
            {
                int vid = _nodeResultIds[node];
                if (vid < 0)
                {
                    vid = Result.AppendVertex(_box.Clamp(_nodePositions[node]));
                    _nodeResultIds[node] = vid;
                }

                return vid;
            }

            private static bool HasNoArea(Vector3d a, Vector3d b, Vector3d c)
            {
                Vector3d u = b - a;
                Vector3d v = c - a;
                double cx = u.y * v.z - u.z * v.y;
                double cy = u.z * v.x - u.x * v.z;
                double cz = u.x * v.y - u.y * v.x;
                return cx == 0 && cy == 0 && cz == 0;
            }
        }

        private static double Coord(Vector3d v, int axis)
        {
            return axis == 0 ? v.x : (axis == 1 ? v.y : v.z);
        }

        private static Vector3d WithCoord(Vector3d v, int axis, double value)
        {
            if (axis == 0) v.x = value;
            else if (axis == 1) v.y = value;
            else v.z = value;
            return v;
        }
    }
}

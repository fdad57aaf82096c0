// Stand-in for geometry3Sharp (g4): DMesh3, a triangle mesh with stable ids, and MeshTransforms.
// Only vertex positions and triangles are stored; removal leaves id gaps, as in the original.
using System;
using System.Collections.Generic;

namespace g4
{
    /// <summary>
    /// A triangle mesh whose vertex and triangle ids stay fixed: removing an element leaves a gap, and
    /// new elements always get the next id. Normals, colours and UVs are not stored.
    /// </summary>
    public class DMesh3
    {
        // Vertex id -> position, and how many live triangles use it (-1 once the vertex is removed).
        private readonly List<Vector3d> _positions = new List<Vector3d>();
        private readonly List<int> _vertexRefs = new List<int>();

        // Triangle id -> vertex ids, and whether the triangle is still live.
        private readonly List<Index3i> _triangles = new List<Index3i>();
        private readonly List<bool> _triangleLive = new List<bool>();

        private int _vertexCount;
        private int _triangleCount;

        /// <summary>
        /// Creates an empty mesh. The flags say which per-vertex data a mesh would carry; this one
        /// stores positions only, so they are accepted and not used.
        /// </summary>
        public DMesh3(bool vertices, bool normals, bool colors, bool uvs)
        {
        }

        /// <summary>
        /// Creates a deep copy of <paramref name="copy"/>. Without <paramref name="compact"/> every id
        /// (and every gap) is kept; with it, live vertices and triangles are renumbered from 0 in id
        /// order. The normal, colour and UV flags are accepted and not used.
        /// </summary>
        public DMesh3(DMesh3 copy, bool compact, bool wantNormals, bool wantColors, bool wantUVs)
        {
            if (copy == null)
            {
                throw new ArgumentNullException(nameof(copy));
            }

            if (!compact)
            {
                _positions.AddRange(copy._positions);
                _vertexRefs.AddRange(copy._vertexRefs);
                _triangles.AddRange(copy._triangles);
                _triangleLive.AddRange(copy._triangleLive);
                _vertexCount = copy._vertexCount;
                _triangleCount = copy._triangleCount;
                return;
            }

            var map = new Dictionary<int, int>();
            foreach (int vid in copy.VertexIndices())
            {
                map[vid] = AppendVertex(copy._positions[vid]);
            }

            foreach (int tid in copy.TriangleIndices())
            {
                Index3i t = copy._triangles[tid];
                AppendTriangle(map[t.a], map[t.b], map[t.c]);
            }
        }

        /// <summary>
        /// Number of live triangles.
        /// </summary>
        public int TriangleCount => _triangleCount;

        /// <summary>
        /// Number of live vertices.
        /// </summary>
        public int VertexCount => _vertexCount;

        /// <summary>
        /// Ids of the live vertices, in increasing order.
        /// </summary>
        public IEnumerable<int> VertexIndices()
        {
            for (int vid = 0; vid < _vertexRefs.Count; vid++)
            {
                if (_vertexRefs[vid] >= 0)
                {
                    yield return vid;
                }
            }
        }

        /// <summary>
        /// Ids of the live triangles, in increasing order.
        /// </summary>
        public IEnumerable<int> TriangleIndices()
        {
            for (int tid = 0; tid < _triangleLive.Count; tid++)
            {
                if (_triangleLive[tid])
                {
                    yield return tid;
                }
            }
        }

        /// <summary>
        /// Position of live vertex <paramref name="vid"/>; throws for an id that is not live.
        /// </summary>
        public Vector3d GetVertex(int vid)
        {
            if (!IsVertex(vid))
            {
                throw new ArgumentOutOfRangeException(nameof(vid), vid, "Not a live vertex id.");
            }

            return _positions[vid];
        }

        /// <summary>
        /// Vertex ids of live triangle <paramref name="tid"/>; throws for an id that is not live.
        /// </summary>
        public Index3i GetTriangle(int tid)
        {
            if (!IsTriangle(tid))
            {
                throw new ArgumentOutOfRangeException(nameof(tid), tid, "Not a live triangle id.");
            }

            return _triangles[tid];
        }

        /// <summary>
        /// Adds a vertex and returns its id, which is one past the highest id ever given out.
        /// </summary>
        public int AppendVertex(Vector3d v)
        {
            _positions.Add(v);
            _vertexRefs.Add(0);
            _vertexCount++;
            return _positions.Count - 1;
        }

        /// <summary>
        /// Adds the triangle (v0, v1, v2) and returns its id, or -1 without adding anything when an id
        /// is not a live vertex or two ids are equal.
        /// </summary>
        public int AppendTriangle(int v0, int v1, int v2)
        {
            return AppendTriangle(v0, v1, v2, -1);
        }

        /// <summary>
        /// As <see cref="AppendTriangle(int, int, int)"/>; the group id <paramref name="gid"/> is
        /// accepted and not stored.
        /// </summary>
        public int AppendTriangle(int v0, int v1, int v2, int gid)
        {
            if (!IsVertex(v0) || !IsVertex(v1) || !IsVertex(v2) || v0 == v1 || v1 == v2 || v0 == v2)
            {
                return -1;
            }

            _triangles.Add(new Index3i(v0, v1, v2));
            _triangleLive.Add(true);
            _vertexRefs[v0]++;
            _vertexRefs[v1]++;
            _vertexRefs[v2]++;
            _triangleCount++;
            return _triangles.Count - 1;
        }

        /// <summary>
        /// True when <paramref name="tid"/> is the id of a live triangle.
        /// </summary>
        public bool IsTriangle(int tid)
        {
            return tid >= 0 && tid < _triangleLive.Count && _triangleLive[tid];
        }

        /// <summary>
        /// Removes live triangle <paramref name="tid"/>; with <paramref name="removeIsolatedVertices"/>
        /// its vertices that no other triangle uses are removed too. Ids are not reused. Returns false
        /// when <paramref name="tid"/> is not live. <paramref name="preserveManifold"/> is accepted and
        /// not used.
        /// </summary>
        public bool RemoveTriangle(int tid, bool removeIsolatedVertices, bool preserveManifold)
        {
            if (!IsTriangle(tid))
            {
                return false;
            }

            _triangleLive[tid] = false;
            _triangleCount--;

            Index3i t = _triangles[tid];
            for (int i = 0; i < 3; i++)
            {
                int vid = t[i];
                _vertexRefs[vid]--;
                if (removeIsolatedVertices && _vertexRefs[vid] == 0)
                {
                    _vertexRefs[vid] = -1;
                    _vertexCount--;
                }
            }

            return true;
        }

        /// <summary>
        /// Moves live vertex <paramref name="vid"/> to <paramref name="v"/>.
        /// </summary>
        internal void SetVertex(int vid, Vector3d v)
        {
            if (!IsVertex(vid))
            {
                throw new ArgumentOutOfRangeException(nameof(vid), vid, "Not a live vertex id.");
            }

            _positions[vid] = v;
        }

        private bool IsVertex(int vid)
        {
            return vid >= 0 && vid < _vertexRefs.Count && _vertexRefs[vid] >= 0;
        }
    }

    /// <summary>
    /// Whole-mesh transforms.
    /// </summary>
    public static class MeshTransforms
    {
        /// <summary>
        /// Replaces every live vertex position p of <paramref name="mesh"/> with transform(p), in place.
        /// </summary>
        public static void PerVertexTransform(DMesh3 mesh, Func<Vector3d, Vector3d> transform)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }

            if (transform == null)
            {
                throw new ArgumentNullException(nameof(transform));
            }

            foreach (int vid in mesh.VertexIndices())
            {
                mesh.SetVertex(vid, transform(mesh.GetVertex(vid)));
            }
        }
    }
}

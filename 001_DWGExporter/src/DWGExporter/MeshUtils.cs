/*
 * Breaks a mesh into separate meshes, one per group of triangles linked through shared vertices.
 * It first indexes which triangles use each vertex. It then flood-fills from each unvisited
 * triangle with an explicit stack. Finally it copies each group into a new mesh with its own
 * compact vertex numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using g4;

namespace DWGExporter
{
    public static class MeshUtils
    {
        /// <summary>
        /// Splits a mesh into connected components based on triangle adjacency.
        /// Returns a list of submeshes, each containing connected triangles.
        /// </summary>
        public static List<DMesh3> SplitIntoConnectedComponents(DMesh3 mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));

            // Build vertex → triangle adjacency
            var vertToTris = new Dictionary<int, List<int>>();
            // Every vertex referenced by a triangle gets a key here, so the lookup in the flood
            // fill cannot miss.
            foreach (int tid in mesh.TriangleIndices())
            {
                var tri = mesh.GetTriangle(tid);
                AddToList(vertToTris, tri.a, tid);
                AddToList(vertToTris, tri.b, tid);
                AddToList(vertToTris, tri.c, tid);
            }

            // Track triangle visitation
            var visited = new HashSet<int>();
            var comps = new List<List<int>>();

            // An empty mesh runs this loop zero times and yields an empty list.
            foreach (int startTri in mesh.TriangleIndices())
            {
                if (visited.Contains(startTri))
                    continue;

                // Flood fill by triangle adjacency via shared vertices
                var stack = new Stack<int>();
                var compTris = new List<int>();

                stack.Push(startTri);
                // Triangles are marked when pushed rather than when popped, so none enters the
                // stack twice.
                visited.Add(startTri);

                while (stack.Count > 0)
                {
                    int currTri = stack.Pop();
                    compTris.Add(currTri);

                    var tri = mesh.GetTriangle(currTri);
                    // Sharing a single vertex is enough to join, so two triangles touching only at
                    // a corner land in the same component.
                    foreach (int v in new[] { tri.a, tri.b, tri.c })
                    {
                        foreach (int neighborTri in vertToTris[v])
                        {
                            // HashSet.Add returns false for a triangle already seen, so this tests
                            // and marks in one step.
                            if (visited.Add(neighborTri))
                                stack.Push(neighborTri);
                        }
                    }
                }

                comps.Add(compTris);
            }

            // Build submeshes from each component
            var result = new List<DMesh3>();

            // Build per-component submeshes
            foreach (var comp in comps)
            {
                // Only positions are copied, so normals, colors and UVs of the source are not
                // carried over.
                var sub = new DMesh3(vertices: true, normals: false, colors: false, uvs: false);
                var vertMap = new Dictionary<int, int>(); // oldVertex → newVertex

                foreach (int tid in comp)
                {
                    var tri = mesh.GetTriangle(tid);
                    // Triangles (5,6,7) and (7,8,9) map to new ids (0,1,2) and (2,3,4), in
                    // first-use order.
                    int v0 = MapVertex(sub, mesh, tri.a, vertMap);
                    int v1 = MapVertex(sub, mesh, tri.b, vertMap);
                    int v2 = MapVertex(sub, mesh, tri.c, vertMap);

                    sub.AppendTriangle(v0, v1, v2);
                }

                result.Add(sub);
            }

            return result;
        }

        // ---------------- Helpers ----------------

        static int MapVertex(DMesh3 dest, DMesh3 src, int vid, Dictionary<int, int> map)
        {
            // Vertices used by no triangle are never mapped and so are dropped.
            if (!map.TryGetValue(vid, out int newVid))
            {
                newVid = dest.AppendVertex(src.GetVertex(vid));
                map[vid] = newVid;
            }
            return newVid;
        }

        internal static void AddToList(Dictionary<int, List<int>> d, int key, int val)
        {
            if (!d.TryGetValue(key, out var lst))
            {
                lst = new List<int>();
                d[key] = lst;
            }
            lst.Add(val);
        }
    }
}

/*
 * Copies all vertex positions and triangles of one g4 mesh onto the end of another.
 */
using g4;
using System.Linq;

namespace DWGExporter
{
    public static class MeshEditor
    {
        /// <summary>
        /// Appends all vertices and triangles from source into target.
        /// </summary>
        public static void AppendMesh(DMesh3 target, DMesh3 source)
        {
            // Source triangle (0,1,2) appended to a 10-vertex target becomes (10,11,12), which
            // relies on both meshes having compact vertex ids.
            int vOffset = target.VertexCount;

            foreach (int vid in source.VertexIndices())
            {
                Vector3d v = source.GetVertex(vid);
                target.AppendVertex(v);
            }

            foreach (int tid in source.TriangleIndices())
            {
                Index3i t = source.GetTriangle(tid);
                target.AppendTriangle(vOffset + t.a, vOffset + t.b, vOffset + t.c);
            }
        }
    }
}

/*
 * Removes mesh triangles that lie wholly outside an axis-aligned box. RemoveTrianglesOutsideAABB
 * tests each triangle's three vertices with IsInsideBox and collects the IDs of triangles with no
 * vertex inside. It then deletes them in a second pass, so the mesh is not changed while its
 * triangle indices are being enumerated. Triangles that cross the box edge are kept whole, not
 * cut. An optional logger receives the triangle counts before and after.
 */
using System;
using System.Collections.Generic;
using g4;

public static class MeshClipperFallback
{
    public static void RemoveTrianglesOutsideAABB(DMesh3 mesh,
                                              double minX, double maxX,
                                              double minY, double maxY,
                                              double minZ, double maxZ,
                                              Action<string> logger)
{
    // Start tri count
    int startingCount = mesh.TriangleCount;

    if (logger != null)
    {
        logger($"[RemoveTrianglesOutsideAABB] Starting TriCount={startingCount}");
    }

    //
    // 1) Gather triangle IDs to remove
    //
    var trisToRemove = new List<int>();

    foreach (int tid in mesh.TriangleIndices())
    {
        var tri = mesh.GetTriangle(tid);
        var vA = mesh.GetVertex(tri.a);
        var vB = mesh.GetVertex(tri.b);
        var vC = mesh.GetVertex(tri.c);

        // A triangle is kept if any single vertex is inside. For example, a box of 0..10 on every
        // axis keeps a triangle with one corner at (5,5,5) and two at (50,50,50).
        bool aIn = IsInsideBox(vA, minX, maxX, minY, maxY, minZ, maxZ);
        bool bIn = IsInsideBox(vB, minX, maxX, minY, maxY, minZ, maxZ);
        bool cIn = IsInsideBox(vC, minX, maxX, minY, maxY, minZ, maxZ);

        // If ALL vertices are outside => remove
        if (!aIn && !bIn && !cIn)
        {
            trisToRemove.Add(tid);
        }
    }

    //
    // 2) Remove triangles (robust approach):
    //    - Sort tricky triangle IDs in descending order.
    //    - Only remove if still valid (IsTriangle).
    //
    trisToRemove.Sort();
    // Walking the sorted list from its end deletes the highest IDs first.
    for (int i = trisToRemove.Count - 1; i >= 0; i--)
    {
        int tid = trisToRemove[i];
        // The IsTriangle check skips any ID that is no longer a live triangle when its turn comes.
        if (!mesh.IsTriangle(tid))
            continue;
        // In g4 the arguments mean isolated vertices are removed and manifold preservation is not
        // enforced, so no orphan vertices remain.
        mesh.RemoveTriangle(tid, true, false);
    }

    int endingCount = mesh.TriangleCount;
    if (logger != null)
    {
        // Removed reports how many IDs were gathered in the first pass.
        logger($"[RemoveTrianglesOutsideAABB] End TriCount={endingCount}, Removed={trisToRemove.Count}");
    }
}

private static bool IsInsideBox(Vector3d v,
                                double minX, double maxX,
                                double minY, double maxY,
                                double minZ, double maxZ)
{
    // The bounds are inclusive: a vertex exactly on minX or maxX counts as inside.
    if (v.x < minX) return false;
    if (v.x > maxX) return false;
    if (v.y < minY) return false;
    if (v.y > maxY) return false;
    if (v.z < minZ) return false;
    if (v.z > maxZ) return false;
    return true;
}

}

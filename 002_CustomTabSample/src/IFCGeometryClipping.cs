/*
 * Clips a triangle mesh to a box and writes a progress line through the optional logger after
 * every step. The axis-aligned clip cuts the given mesh with six axis planes in turn. The oriented
 * clip first moves a clone of the mesh into the box's own frame: it shifts the mesh so the box
 * centre sits on the origin, undoes the Euler rotation, and offsets the mesh so the box minimum
 * sits on the origin. It then cuts with six planes spanning zero to the box size and reverses
 * those three moves. Both clips share CutMeshWithPlane_Debug, and both stop early once no
 * triangles remain. GetBoundingBox is used only to feed the log lines.
 */
using System;
using System.Collections.Generic;
using g4;

namespace CustomTabSample
{
    /// <summary>
    /// Obsahuje metódy na orezanie siete (DMesh3) iba s debug-výpismi v logger.
    /// </summary>
    public static class IFCGeometryClipping
    {
        /// <summary>
        /// Axis-aligned boundingBox clip, s mierou logovania.
        /// </summary>
        public static DMesh3 ClipBoxAxisAligned_Debug(
            DMesh3 mesh,
            Vector3d bmin,
            Vector3d bmax,
            Action<string> logger
        )
        {
            // The bounding box is read here only for logging and plays no part in the cut.
            var meshBoxInfo = GetBoundingBox(mesh);
            logger?.Invoke($"   [ClipBoxAxisAligned] => TriCount={mesh.TriangleCount}, BBox=({meshBoxInfo.Min}..{meshBoxInfo.Max})");

            // Each normal points out of the box, and CutMeshWithPlane_Debug places its plane at
            // normal * dist. For example, bmin.x = 2 gives normal (-1,0,0) and dist -2, so the
            // plane point is (2,0,0) on the minimum face; bmax.x = 5 gives the point (5,0,0).
            var planes = new List<(Vector3d normal, double dist)>
            {
                (new Vector3d(-1,0,0), -bmin.x),
                (new Vector3d( 1,0,0),  bmax.x),
                (new Vector3d( 0,-1,0), -bmin.y),
                (new Vector3d( 0, 1,0),  bmax.y),
                (new Vector3d( 0,0,-1), -bmin.z),
                (new Vector3d( 0,0, 1),  bmax.z)
            };

            // CutMeshWithPlane_Debug returns the same DMesh3 it receives, so outputMesh stays the
            // caller's mesh object throughout the loop. Unlike ClipBoxOriented_Debug, no clone is
            // made here.
            DMesh3 outputMesh = mesh;
            int planeIndex = 0;
            foreach (var p in planes)
            {
                planeIndex++;
                var normal = p.normal;
                var dist = p.dist;
                logger?.Invoke($"   Plane #{planeIndex} => normal=({normal.x:F3},{normal.y:F3},{normal.z:F3}), dist={dist:F3}");

                // Vypočítame a logujeme rez
                outputMesh = CutMeshWithPlane_Debug(outputMesh, normal, dist, logger);

                // Once every triangle is gone the remaining planes have nothing to cut, so the
                // loop breaks. The final log then shows a count of 0 and an empty box.
                if (outputMesh.TriangleCount == 0)
                {
                    // Ak to zmaže všetko, dá sa už nič neorezať
                    logger?.Invoke($"   => 0 triangles after plane #{planeIndex}, stopping further slicing");
                    break;
                }
            }

            var finalBox = GetBoundingBox(outputMesh);
            logger?.Invoke($"   [ClipBoxAxisAligned] => Final TriCount={outputMesh.TriangleCount}, BBox=({finalBox.Min}..{finalBox.Max})");
            return outputMesh;
        }

        /// <summary>
        /// Jednoduchá “ClipBoxOriented_Debug” – shift - rotácia EulerXYZ - cut - atď.
        /// </summary>
        public static DMesh3 ClipBoxOriented_Debug(
            DMesh3 mesh,
            Vector3d boxMin,
            Vector3d boxMax,
            double rxDeg,
            double ryDeg,
            double rzDeg,
            Action<string> logger
        )
        {
            // Klonovať
            var clipped = new DMesh3(
                mesh,
                false, // bez kompaktovania
                true,  // normály
                true,  // farby
                true   // UV
            );
            // From here on, every shift, rotation and cut acts on clipped, never on mesh.
            var meshBoxInfo = GetBoundingBox(clipped);
            logger?.Invoke($"   [ClipBoxOriented] => Start => TriCount={clipped.TriangleCount}, BBox=({meshBoxInfo.Min}..{meshBoxInfo.Max})");

            // 1) posunúť mesh do center box
            var center = 0.5 * (boxMin + boxMax);
            // extents is the box size in its own rotated frame; the clip planes below span it.
            var extents = new Vector3d(
                Math.Abs(boxMax.x - boxMin.x),
                Math.Abs(boxMax.y - boxMin.y),
                Math.Abs(boxMax.z - boxMin.z)
            );
            logger?.Invoke($"      center=({center.x:F3},{center.y:F3},{center.z:F3}), size=({extents.x:F3},{extents.y:F3},{extents.z:F3})");

            // Subtracting the centre is needed because the rotations below turn about the origin.
            // For example, boxMin (0,0,0) and boxMax (4,2,0) give a centre of (2,1,0), which moves
            // to the origin.
            MeshTransforms.PerVertexTransform(clipped, v => v - center);
            var shiftInfo = GetBoundingBox(clipped);
            logger?.Invoke($"      after shift(-center): TriCount={clipped.TriangleCount}, BBox=({shiftInfo.Min}..{shiftInfo.Max})");

            // 2) rotácia EulerXYZ -> sprava -R, v opačnom poradí Z, Y, X
            RotateMeshEuler_Debug(clipped, 0, 0, -rzDeg, logger, "(-Euler Z)");
            // RotateMeshEuler_Debug applies X, then Y, then Z, so undoing it takes -Z first, then
            // -Y, then -X. Each call here passes a single nonzero angle, and the other two axes
            // then use cos 0 = 1 and sin 0 = 0, which leaves them unchanged. Reordering these
            // calls would no longer invert the rotation when two or more angles are nonzero.
            RotateMeshEuler_Debug(clipped, 0, -ryDeg, 0, logger, "(-Euler Y)");
            RotateMeshEuler_Debug(clipped, -rxDeg, 0, 0, logger, "(-Euler X)");
            var rotInfo = GetBoundingBox(clipped);
            logger?.Invoke($"      after rotate(-Euler): TriCount={clipped.TriangleCount}, BBox=({rotInfo.Min}..{rotInfo.Max})");

            // 3) lokálny min
            // The box is now centred on the origin; moving it by half its size puts its minimum on
            // the origin, so extents (4,2,0) give the offset (2,1,0).
            var offset = 0.5 * extents;
            MeshTransforms.PerVertexTransform(clipped, v => v + offset);

            var localBoxInfo = GetBoundingBox(clipped);
            logger?.Invoke($"      after shift(-localMin): TriCount={clipped.TriangleCount}, BBox=({localBoxInfo.Min}..{localBoxInfo.Max})");

            var localSize = extents;
            logger?.Invoke($"      localSize=({localSize.x:F3},{localSize.y:F3},{localSize.z:F3})");

            // 6 rovín => 0..localSize.x, 0..localSize.y, 0..localSize.z
            var planeDefs = new List<(Vector3d normal, double dist)>
            {
                (new Vector3d(-1,0,0), 0d),
                (new Vector3d( 1,0,0), localSize.x),
                (new Vector3d( 0,-1,0), 0d),
                (new Vector3d( 0, 1,0), localSize.y),
                (new Vector3d( 0,0,-1), 0d),
                (new Vector3d( 0,0, 1), localSize.z)
            };

            // In this frame the box spans 0..localSize on every axis. The minimum planes get dist
            // 0, so their plane point is the origin, and the maximum planes sit at the size:
            // localSize.x = 4 puts the +X plane at x = 4.
            int plIdx = 0;
            foreach (var (nm, dist) in planeDefs)
            {
                plIdx++;
                logger?.Invoke($"         Oriented plane #{plIdx}, normal=({nm.x:F3},{nm.y:F3},{nm.z:F3}), dist={dist:F3}");

                clipped = CutMeshWithPlane_Debug(clipped, nm, dist, logger);
                // The stop mirrors the axis-aligned loop. The undo steps below still run on the
                // empty mesh.
                if (clipped.TriangleCount == 0)
                {
                    logger?.Invoke($"         => 0 triangles after plane #{plIdx}, stopping oriented clip");
                    break;
                }
            }

            // The steps below undo the offset, the rotation and the centring in the reverse order
            // they were applied. The single +Euler call applies X, Y, Z, which exactly reverses
            // -Z, -Y, -X, so the surviving geometry returns to its original placement.
            var afterLocal = GetBoundingBox(clipped);
            logger?.Invoke($"      after local 6-plane => TriCount={clipped.TriangleCount}, BBox=({afterLocal.Min}..{afterLocal.Max})");

            // 4) posunie sa späť o offset
            MeshTransforms.PerVertexTransform(clipped, v => v - offset);
            var shiftBack = GetBoundingBox(clipped);
            logger?.Invoke($"      after shiftBack(+offset): TriCount={clipped.TriangleCount}, BBox=({shiftBack.Min}..{shiftBack.Max})");

            // 5) rotácia EulerXYZ -> späť +R
            RotateMeshEuler_Debug(clipped, rxDeg, ryDeg, rzDeg, logger, "(+Euler)");
            var rotInfo2 = GetBoundingBox(clipped);
            logger?.Invoke($"      after rotate(+Euler): TriCount={clipped.TriangleCount}, BBox=({rotInfo2.Min}..{rotInfo2.Max})");

            // 6) posunúť do center
            MeshTransforms.PerVertexTransform(clipped, v => v + center);
            var finalBox2 = GetBoundingBox(clipped);
            logger?.Invoke($"   [ClipBoxOriented] => End => TriCount={clipped.TriangleCount}, BBox=({finalBox2.Min}..{finalBox2.Max})");

            return clipped;
        }

        /// <summary>
        /// Rez (MeshPlaneCut) s logovaním statistiky BBox a počtu trojuholníkov.
        /// </summary>
        private static DMesh3 CutMeshWithPlane_Debug(
            DMesh3 mesh,
            Vector3d normal,
            double dist,
            Action<string> logger
        )
        {
            // The box and triangle count are captured before the cut so the two log lines can be
            // compared. The mesh is handed back unchanged as a reference, so callers that reassign
            // get the same object.
            var boxBefore = GetBoundingBox(mesh);
            var triBefore = mesh.TriangleCount;

            logger?.Invoke($"      [CutMeshWithPlane_Debug] => before TriCount={triBefore}, BBox=({boxBefore.Min}..{boxBefore.Max}), planeN=({normal.x:F3},{normal.y:F3},{normal.z:F3}), dist={dist:F3}");

            // Rovinu cut ponecháme v tvare: plane point P0 = normal * dist
            var p0 = normal * dist;
            // The plane point is normal * dist. Because every normal used here is a unit axis
            // vector, dist is the signed offset of the plane along that normal: (0,0,1) with dist
            // 3 gives the point (0,0,3).
            var cutter = new MeshPlaneCut(mesh, p0, normal);
            cutter.Cut();

            var boxAfter = GetBoundingBox(mesh);
            var triAfter = mesh.TriangleCount;

            logger?.Invoke($"      [CutMeshWithPlane_Debug] => after TriCount={triAfter}, BBox=({boxAfter.Min}..{boxAfter.Max})");
            // Only a net decrease is logged. An equal or higher count after the cut writes no
            // removal line.
            if (triAfter < triBefore)
            {
                logger?.Invoke($"           => removed {triBefore - triAfter} triangles");
            }

            return mesh;
        }

        /// <summary>
        /// Rotácia popri vrchole Euler (X->Y->Z) s logovaním prípadného stavu.
        /// </summary>
        private static void RotateMeshEuler_Debug(
            DMesh3 mesh,
            double rxDeg,
            double ryDeg,
            double rzDeg,
            Action<string> logger,
            string label = ""
        )
        {
            // Every vertex is turned about X, then Y, then Z, so with three nonzero angles the
            // result is Rz·Ry·Rx·v. The label only tags the log line.
            logger?.Invoke($"         [RotateMeshEuler_Debug{label}] => angles=({rxDeg:F3},{ryDeg:F3},{rzDeg:F3})");

            MeshTransforms.PerVertexTransform(mesh, v =>
            {
                // X
                v = RotateEulerX(v, rxDeg);
                // Y
                v = RotateEulerY(v, ryDeg);
                // Z
                v = RotateEulerZ(v, rzDeg);
                return v;
            });
        }

        // Rotácia X
        private static Vector3d RotateEulerX(Vector3d v, double deg)
        {
            // This is a right-handed turn about X. At 90° the point (0,1,0) becomes (0,0,1).
            // Math.Cos of 90° in radians is about 6e-17 rather than 0, so results carry a tiny
            // residue.
            double rad = deg * Math.PI / 180.0;
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);

            double newY = cosA * v.y - sinA * v.z;
            double newZ = sinA * v.y + cosA * v.z;
            return new Vector3d(v.x, newY, newZ);
        }

        // Rotácia Y
        private static Vector3d RotateEulerY(Vector3d v, double deg)
        {
            // This is a right-handed turn about Y. At 90° the point (0,0,1) becomes (1,0,0), and
            // (1,0,0) becomes (0,0,-1).
            double rad = deg * Math.PI / 180.0;
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);

            double newX = cosA * v.x + sinA * v.z;
            double newZ = -sinA * v.x + cosA * v.z;
            return new Vector3d(newX, v.y, newZ);
        }

        // Rotácia Z
        private static Vector3d RotateEulerZ(Vector3d v, double deg)
        {
            // This is a right-handed turn about Z. At 90° the point (1,0,0) becomes (0,1,0), and
            // (0,1,0) becomes (-1,0,0).
            double rad = deg * Math.PI / 180.0;
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);

            double newX = cosA * v.x - sinA * v.y;
            double newY = sinA * v.x + cosA * v.y;
            return new Vector3d(newX, newY, v.z);
        }

        // Bounding box
        private static AxisAlignedBox3d GetBoundingBox(DMesh3 mesh)
        {
            // The box is grown over every vertex index the mesh enumerates, so each call is a full
            // pass over the vertices. A mesh with no vertices leaves it as AxisAlignedBox3d.Empty.
            var box = AxisAlignedBox3d.Empty;
            foreach (int vid in mesh.VertexIndices())
            {
                box.Contain(mesh.GetVertex(vid));
            }
            return box;
        }
    }
}

using System;
using g4;

namespace DWGExporter
{
    /// <summary>
    /// Clips DMesh3 meshes to boxes with six half-space cuts and writes every stage to an optional
    /// logger, which may be null.
    /// </summary>
    public static class IFCGeometryClipping
    {
        /// <summary>
        /// Przycina mesh do pudełka wyrównanego do osi [bmin..bmax] przy pomocy 6 półprzestrzeni.
        /// Przebieg cięcia jest wypisywany do loggera.
        /// </summary>
        public static DMesh3 ClipBoxAxisAligned_Debug(DMesh3 mesh, Vector3d bmin, Vector3d bmax, Action<string> logger)
        {
            // The box and triangle count are read only for the log line.
            var beginBB = GetBoundingBox(mesh);
            logger?.Invoke($"   [ClipBoxAxisAligned] => TriCount={mesh.TriangleCount}, BBox=({beginBB.Min}..{beginBB.Max})");

            // 6 half-space
            var planeDefs = new[] {
                (normal: new Vector3d(-1, 0, 0), dist: -bmin.x),
                (normal: new Vector3d(1, 0, 0), dist: +bmax.x),
                (normal: new Vector3d(0, -1, 0), dist: -bmin.y),
                (normal: new Vector3d(0, 1, 0), dist: +bmax.y),
                (normal: new Vector3d(0, 0, -1), dist: -bmin.z),
                (normal: new Vector3d(0, 0, 1), dist: +bmax.z),
            };

            // Each cut works in place and returns the same instance, so this method changes the
            // caller's mesh. Only ClipBoxOriented_Debug works on a copy.
            DMesh3 final = mesh;
            int count = 0;
            // Each plane keeps the side where dot(P, normal) <= dist. For example, normal (-1,0,0)
            // with dist -bmin.x keeps -x <= -bmin.x, which is x >= bmin.x. The six planes together
            // keep [bmin..bmax].
            foreach (var pd in planeDefs)
            {
                count++;
                logger?.Invoke($"   Plane #{count} => normal=({pd.normal.x:F3},{pd.normal.y:F3},{pd.normal.z:F3}), dist={pd.dist:F3}");
                final = CutMeshWithPlane_Debug(final, pd.normal, pd.dist, logger);

                // Once the mesh is empty, the remaining planes would cut nothing, so slicing stops
                // early.
                if (final.TriangleCount == 0)
                {
                    logger?.Invoke($"   => 0 triangles after plane #{count}, stopping further slicing");
                    break;
                }
            }

            var endBB = GetBoundingBox(final);
            logger?.Invoke($"   [ClipBoxAxisAligned] => Final TriCount={final.TriangleCount}, BBox=({endBB.Min}..{endBB.Max})");
            return final;
        }

        /// <summary>
        /// Cięcie 6 planami w przestrzeni lokalnej obróconej o 3 kąty Eulera (RX, RY, RZ).
        /// </summary>
        /// <param name="mesh">Mesh globalny w metrach.</param>
        /// <param name="boxMin">Narożnik box min (globalny).</param>
        /// <param name="boxMax">Narożnik box max (globalny).</param>
        /// <param name="rxDeg">Obrót wokół X [stopnie].</param>
        /// <param name="ryDeg">Obrót wokół Y [stopnie].</param>
        /// <param name="rzDeg">Obrót wokół Z [stopnie].</param>
        /// <param name="logger">Opcjonalny logger (podaj null, by pominąć).</param>
        /// <returns>Zmodyfikowany DMesh3 (globalny).</returns>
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
            // Stwórz kopię mesh, żeby ewentualnych zmian nie zrobić w oryginale:
            var currentMesh = new DMesh3(mesh, false, true, true, true);
            {
                // From here on only the copy is transformed, so the caller's mesh keeps its
                // vertices.
                var bbOrig = GetBoundingBox(currentMesh);
                logger?.Invoke($"   [ClipBoxOriented] => Start => TriCount={currentMesh.TriangleCount}, "
                    + $"BBox=({bbOrig.Min}..{bbOrig.Max})");
            }

            // 1) Środek i rozmiar boksa
            Vector3d center = 0.5 * (boxMin + boxMax);
            // Math.Abs keeps the size positive even if the corners are passed swapped. The center
            // is the same whichever corner comes first.
            Vector3d size = new Vector3d(
                Math.Abs(boxMax.x - boxMin.x),
                Math.Abs(boxMax.y - boxMin.y),
                Math.Abs(boxMax.z - boxMin.z)
            );
            logger?.Invoke($"      center=({center.x:F3},{center.y:F3},{center.z:F3}), size=({size.x:F3},{size.y:F3},{size.z:F3})");

            // 2) Przesunięcie do środka boksa
            MeshTransforms.PerVertexTransform(currentMesh, (v) => v - center);
            {
                var bbShift = GetBoundingBox(currentMesh);
                logger?.Invoke($"      after shift(-center): TriCount={currentMesh.TriangleCount}, BBox=({bbShift.Min}..{bbShift.Max})");
            }

            // 3) Obracamy w lokalnej przestrzeni, "anulując" rotacje (z minusem) w odwrotnej
            //    kolejności => RotateEulerZ(-rz), RotateEulerY(-ry), RotateEulerX(-rx).
            RotateMeshEuler_Debug(currentMesh, 0, 0, -rzDeg, logger, label: "(-Euler Z)");
            RotateMeshEuler_Debug(currentMesh, 0, -ryDeg, 0, logger, label: "(-Euler Y)");
            RotateMeshEuler_Debug(currentMesh, -rxDeg, 0, 0, logger, label: "(-Euler X)");
            {
                var bbRot = GetBoundingBox(currentMesh);
                logger?.Invoke($"      after rotate(-Euler): TriCount={currentMesh.TriangleCount}, BBox=({bbRot.Min}..{bbRot.Max})");
            }

            // 4) Przesuwamy mesh tak, aby box zaczynał się od 0.

            // The box is now centred on the origin, so its minimum is half its size below it.
            // After the shift, that minimum sits at the origin. For example, size (4,2,0) gives
            // offset (2,1,0).
            Vector3d localMin = -0.5 * size;
            Vector3d offset = -localMin;  // shift, by zacząć od 0

            MeshTransforms.PerVertexTransform(currentMesh, (v) => v + offset);
            {
                var bbShiftAfter = GetBoundingBox(currentMesh);
                logger?.Invoke($"      after shift(-localMin): TriCount={currentMesh.TriangleCount}, "
                    + $"BBox=({bbShiftAfter.Min}..{bbShiftAfter.Max})");
            }

            // 5) Cięcie w kordynatach lokalnych do [0..localSize] w każdej osi,
            //    gdzie localSize to rozmiar boksa.

            Vector3d localSize = size;

            logger?.Invoke($"      localSize=({localSize.x:F3},{localSize.y:F3},{localSize.z:F3})");

            // These are the faces of [0..localSize]. Like the axis-aligned planes, each one keeps
            // dot(P, normal) <= dist.
            var localPlaneDefs = new[]
            {
                (normal: new Vector3d(-1,0,0), dist: 0.0),  // x >= 0
                (normal: new Vector3d(1,0,0), dist: localSize.x),  // x <= localSize.x
                (normal: new Vector3d(0,-1,0), dist: 0.0),  // y >= 0
                (normal: new Vector3d(0,1,0), dist: localSize.y),  // y <= localSize.y
                (normal: new Vector3d(0,0,-1), dist: 0.0),  // z >= 0
                (normal: new Vector3d(0,0,1), dist: localSize.z)   // z <= localSize.z
            };

            int idxPlane = 0;
            foreach (var ld in localPlaneDefs)
            {
                idxPlane++;
                logger?.Invoke($"         Oriented plane #{idxPlane}, normal=({ld.normal.x:F3},{ld.normal.y:F3},{ld.normal.z:F3}), dist={ld.dist:F3}");
                // The cut modifies the copy in place and returns it.
                currentMesh = CutMeshWithPlane_Debug(currentMesh, ld.normal, ld.dist, logger);

                // An empty result ends the loop. The transforms back still run, but they only
                // touch vertices that remain.
                if (currentMesh.TriangleCount == 0)
                {
                    logger?.Invoke($"         => 0 triangles after plane #{idxPlane}, stopping oriented clip");
                    break;
                }
            }

            {
                var bbAfterOriented = GetBoundingBox(currentMesh);
                logger?.Invoke($"      after local 6-plane => TriCount={currentMesh.TriangleCount}, BBox=({bbAfterOriented.Min}..{bbAfterOriented.Max})");
            }

            // 6) Powrót do przestrzeni globalnej:
            //    * Najpierw cofamy offset
            //    * Potem rotacja RotateEulerX(+rx), RotateEulerY(+ry), RotateEulerZ(+rz)
            //    * I znowu +center.

            // (a) shift back
            MeshTransforms.PerVertexTransform(currentMesh, (v) => v - offset);
            {
                // The return steps run in reverse order. The offset was added in the rotated
                // frame, so it must be removed before rotating back. The center is added last.
                var bbShiftBack = GetBoundingBox(currentMesh);
                logger?.Invoke($"      after shiftBack(+offset): TriCount={currentMesh.TriangleCount}, BBox=({bbShiftBack.Min}..{bbShiftBack.Max})");
            }

            // (b) rotacja "naprzód" => RotateEulerX(+rx), RotateEulerY(+ry), RotateEulerZ(+rz)
            RotateMeshEuler_Debug(currentMesh, rxDeg, ryDeg, rzDeg, logger, label: "(+Euler)");
            {
                var bbRotF = GetBoundingBox(currentMesh);
                logger?.Invoke($"      after rotate(+Euler): TriCount={currentMesh.TriangleCount}, BBox=({bbRotF.Min}..{bbRotF.Max})");
            }

            // (c) +center
            MeshTransforms.PerVertexTransform(currentMesh, (v) => v + center);
            {
                var finalBB = GetBoundingBox(currentMesh);
                logger?.Invoke($"   [ClipBoxOriented] => End => TriCount={currentMesh.TriangleCount}, BBox=({finalBB.Min}..{finalBB.Max})");
            }

            return currentMesh;
        }


        /// <summary>
        /// Tniemy mesh 'mesh' w miejscu (vertice są modyfikowane), używając g4.MeshPlaneCut.
        /// Płaszczyzna dot(P, normal) = dist; zostaje półprzestrzeń dot(P, normal) &lt;= dist.
        /// 
        /// Debug: Najpierw liczymy bounding box i TriCount przed cięciem, potem po cięciu.
        /// </summary>
        private static DMesh3 CutMeshWithPlane_Debug(DMesh3 mesh, Vector3d normal, double dist, Action<string> logger)
        {
            // 1) Bounding box, triCount przed
            var beginBB = GetBoundingBox(mesh);
            // The count is kept so the number of removed triangles can be reported after the cut.
            int beginTris = mesh.TriangleCount;
            logger?.Invoke($"      [CutMeshWithPlane_Debug] => before TriCount={beginTris}, BBox=({beginBB.Min}..{beginBB.Max}), planeN=({normal.x:F3},{normal.y:F3},{normal.z:F3}), dist={dist:F3}");

            // 2) Tworzymy pointOnPlane = normal*dist, bo g4.MeshPlaneCut oczekuje (planeOrigin, planeNormal).
            Vector3d pointOnPlane = normal * dist;

            // 3) Korzystamy z g4.MeshPlaneCut(mesh, planeOrigin, planeNormal).
            var cutter = new MeshPlaneCut(mesh, pointOnPlane, normal);
            // normal * dist lies on the plane dot(P, normal) = dist only when normal has unit
            // length. Every caller here passes unit axis vectors. The cut changes this mesh in
            // place.
            cutter.Cut();  // w miejscu

            // 4) Sprawdzamy ile trójkątów i bounding box po cięciu
            var endBB = GetBoundingBox(mesh);
            int endTris = mesh.TriangleCount;
            logger?.Invoke($"      [CutMeshWithPlane_Debug] => after TriCount={endTris}, BBox=({endBB.Min}..{endBB.Max})");

            // Logujemy ile usunęliśmy:
            if (endTris < beginTris)
            {
                logger?.Invoke($"           => removed {beginTris - endTris} triangles");
            }

            // The same instance is returned, so callers that reassign their variable still refer
            // to one mesh.
            return mesh;
        }

        /// <summary>
        /// Debug-wersja RotateMeshEuler, wypisz w logu kąty RX, RY, RZ.
        /// Pamiętaj, że ORDER to RX→RY→RZ.
        /// </summary>
        private static void RotateMeshEuler_Debug(DMesh3 mesh, double rxDeg, double ryDeg, double rzDeg,
            Action<string> logger, string label = "")
        {
            // The label only tells the two calls apart in the log.
            logger?.Invoke($"         [RotateMeshEuler_Debug{label}] => angles=({rxDeg:F3},{ryDeg:F3},{rzDeg:F3})");
            // The order is fixed as X, then Y, then Z, which is Rz*Ry*Rx*v for column vectors.
            // Swapping the calls gives a different rotation for non-zero angles.
            MeshTransforms.PerVertexTransform(mesh, (v) =>
            {
                // Najpierw X, potem Y, potem Z => 
                // column-vector = Rz(z)*Ry(y)*Rx(x)*v.

                v = RotateEulerX(v, rxDeg);
                v = RotateEulerY(v, ryDeg);
                v = RotateEulerZ(v, rzDeg);
                return v;
            });
        }

        /// <summary>
        /// Obrót wokół osi X o dany kąt (stopnie).
        /// </summary>
        private static Vector3d RotateEulerX(Vector3d v, double deg)
        {
            // Angles arrive in degrees, and Math.Sin and Math.Cos need radians. For example, 90
            // becomes PI/2.
            double rad = deg * Math.PI / 180.0;
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);

            // This is a right-handed rotation about X. For example, (0,1,0) at 90 degrees becomes
            // (0,0,1).
            double yy = cosA * v.y - sinA * v.z;
            double zz = sinA * v.y + cosA * v.z;
            return new Vector3d(v.x, yy, zz);
        }

        /// <summary>
        /// Obrót wokół osi Y o dany kąt (stopnie).
        /// </summary>
        private static Vector3d RotateEulerY(Vector3d v, double deg)
        {
            double rad = deg * Math.PI / 180.0;
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);

            // This is a right-handed rotation about Y. For example, (0,0,1) at 90 degrees becomes
            // (1,0,0).
            double xx = cosA * v.x + sinA * v.z;
            double zz = -sinA * v.x + cosA * v.z;
            // y bez zmian
            return new Vector3d(xx, v.y, zz);
        }

        /// <summary>
        /// Obrót wokół osi Z o dany kąt (stopnie).
        /// </summary>
        private static Vector3d RotateEulerZ(Vector3d v, double deg)
        {
            double rad = deg * Math.PI / 180.0;
            double cosA = Math.Cos(rad);
            double sinA = Math.Sin(rad);

            // This is a right-handed rotation about Z. For example, (1,0,0) at 90 degrees becomes
            // (0,1,0).
            double xx = cosA * v.x - sinA * v.y;
            double yy = sinA * v.x + cosA * v.y;
            return new Vector3d(xx, yy, v.z);
        }

        /// <summary>
        /// Pomocnicza metoda: oblicza bounding box wszystkich wierzchołków w DMesh3.
        /// </summary>
        private static AxisAlignedBox3d GetBoundingBox(DMesh3 mesh)
        {
            // A mesh with no vertices leaves the box Empty, and it is logged that way.
            var bbox = AxisAlignedBox3d.Empty;
            foreach (int vi in mesh.VertexIndices())
            {
                bbox.Contain(mesh.GetVertex(vi));
            }
            return bbox;
        }
    }
}

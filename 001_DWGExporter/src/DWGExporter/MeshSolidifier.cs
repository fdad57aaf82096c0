/*
 * Rebuilds a surface mesh by sampling a signed distance grid over its padded bounding box and
 * extracting a new surface from it with marching cubes. It returns null for null input or when any
 * step throws.
 */
using g4;

namespace DWGExporter
{
    public static class MeshSolidifier
    {
        public static DMesh3 MakeSolid(DMesh3 inputSurface, int gridResolution = 128, int halfBand = 3)
        {
            if (inputSurface == null)
                return null;

            try
            {
                // 1) Compute bounds
                AxisAlignedBox3d bounds = AxisAlignedBox3d.Empty;
                foreach (var vid in inputSurface.VertexIndices())
                    bounds.Contain(inputSurface.GetVertex(vid));

                double pad = bounds.MaxDim * 0.02;  // 2% padding
                // Expand moves both corners by pad, so a 10-unit box grows to 10.4. With
                // resolution 128 the cell size is then 10.4/128 ≈ 0.081, and with halfBand 3 the
                // band is ≈ 0.244.
                bounds.Expand(pad);

                // 2) Decide cell size from grid resolution
                // (Larger gridResolution = finer/heavier)
                float cellSize = (float)(bounds.MaxDim / gridResolution);
                float maxDist = cellSize * halfBand; // band around surface

                // 3) Build SDF grid
                var sdf = new MeshSignedDistanceGrid(
                    inputSurface,
                    cellSize,
                    new DMeshAABBTree3(inputSurface, autoBuild: false)
                );
                sdf.NarrowBandMaxDistance = maxDist;

                sdf.Compute();

                // 4) Extract iso-surface
                var mc = new MarchingCubes
                {
                    Implicit = sdf as ImplicitFunction3d,
                    Bounds = bounds,
                    CubeSize = cellSize,
                };

                // Samples the same padded box at the same cell size as the distance grid.
                mc.Generate();
                return mc.Mesh;
            }
            catch
            {
                // If the input geometry breaks the algorithm, give up gracefully.
                return null;
            }
        }
    }
}

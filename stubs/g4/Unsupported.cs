// Stand-in for geometry3Sharp (g4): the plane cut, spatial tree, signed distance grid and marching
// cubes types. Only code that nothing calls uses them (IFCGeometryClipping, MeshSolidifier), so they
// are declared for compiling and their work methods throw NotSupportedException.
using System;

namespace g4
{
    /// <summary>
    /// A 3D scalar field. Only used as a type here; it declares no members.
    /// </summary>
    public interface ImplicitFunction3d
    {
    }

    /// <summary>
    /// Cuts a mesh with the plane through <c>origin</c> with normal <c>normal</c>. Not implemented by
    /// this stand-in.
    /// </summary>
    public class MeshPlaneCut
    {
        /// <summary>
        /// Prepares a cut of <paramref name="mesh"/>; nothing is done until <see cref="Cut"/>.
        /// </summary>
        public MeshPlaneCut(DMesh3 mesh, Vector3d origin, Vector3d normal)
        {
        }

        /// <summary>
        /// Always throws: the stand-in does not implement plane cutting.
        /// </summary>
        public void Cut()
        {
            throw new NotSupportedException("The g4 stand-in does not implement MeshPlaneCut.Cut.");
        }
    }

    /// <summary>
    /// A bounding-volume tree over a mesh's triangles. Not implemented by this stand-in.
    /// </summary>
    public class DMeshAABBTree3
    {
        /// <summary>
        /// Accepts the mesh without building anything; asking for <paramref name="autoBuild"/> throws,
        /// since the stand-in cannot build the tree.
        /// </summary>
        public DMeshAABBTree3(DMesh3 mesh, bool autoBuild = false)
        {
            if (autoBuild)
            {
                throw new NotSupportedException("The g4 stand-in does not implement building DMeshAABBTree3.");
            }
        }
    }

    /// <summary>
    /// A signed distance grid of a mesh. Not implemented by this stand-in.
    /// </summary>
    public class MeshSignedDistanceGrid : ImplicitFunction3d
    {
        /// <summary>
        /// Prepares a grid of cell size <paramref name="cellSize"/>; nothing is done until
        /// <see cref="Compute"/>.
        /// </summary>
        public MeshSignedDistanceGrid(DMesh3 mesh, double cellSize, DMeshAABBTree3 spatial)
        {
        }

        /// <summary>
        /// Distance from the surface up to which distances would be computed.
        /// </summary>
        public double NarrowBandMaxDistance { get; set; }

        /// <summary>
        /// Always throws: the stand-in does not implement the distance grid.
        /// </summary>
        public void Compute()
        {
            throw new NotSupportedException("The g4 stand-in does not implement MeshSignedDistanceGrid.Compute.");
        }
    }

    /// <summary>
    /// Iso-surface extraction from an implicit function. Not implemented by this stand-in.
    /// </summary>
    public class MarchingCubes
    {
        /// <summary>
        /// The function whose zero level set would be extracted.
        /// </summary>
        public ImplicitFunction3d Implicit { get; set; }

        /// <summary>
        /// The region that would be sampled.
        /// </summary>
        public AxisAlignedBox3d Bounds { get; set; }

        /// <summary>
        /// Edge length of one sampling cube.
        /// </summary>
        public double CubeSize { get; set; }

        /// <summary>
        /// The extracted mesh; null, since <see cref="Generate"/> never succeeds here.
        /// </summary>
        public DMesh3 Mesh { get; }

        /// <summary>
        /// Always throws: the stand-in does not implement marching cubes.
        /// </summary>
        public void Generate()
        {
            throw new NotSupportedException("The g4 stand-in does not implement MarchingCubes.Generate.");
        }
    }
}

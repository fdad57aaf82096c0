// Stand-in for Xbim (IFC4 toolkit): the IFC4 geometry entities the add-ins write (triangulated face
// sets over a 3D point list) and the point and placement of the project's representation context.
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.GeometryResource
{
    /// <summary>
    /// IFC4 IfcRepresentationItem: an element of a shape or style representation.
    /// </summary>
    public abstract class IfcRepresentationItem : PersistEntity, IIfcRepresentationItem
    {
    }

    /// <summary>
    /// IFC4 IfcGeometricRepresentationItem.
    /// </summary>
    public abstract class IfcGeometricRepresentationItem : IfcRepresentationItem
    {
    }

    /// <summary>
    /// IFC4 IfcCartesianPoint.
    /// </summary>
    [Express("Coordinates")]
    internal sealed class IfcCartesianPoint : IfcGeometricRepresentationItem
    {
        private IfcCartesianPoint()
        {
            Coordinates = new ItemSet<IfcLengthMeasure>(this);
        }

        public IItemSet<IfcLengthMeasure> Coordinates { get; }
    }

    /// <summary>
    /// IFC4 IfcAxis2Placement3D (its supertype IfcPlacement declares Location).
    /// </summary>
    [Express("Location", "Axis", "RefDirection")]
    internal sealed class IfcAxis2Placement3D : IfcGeometricRepresentationItem
    {
        private IfcAxis2Placement3D()
        {
        }

        public IfcCartesianPoint Location { get; set; }
    }
}

namespace Xbim.Ifc4.GeometricModelResource
{
    /// <summary>
    /// IFC4 IfcCartesianPointList.
    /// </summary>
    public abstract class IfcCartesianPointList : IfcGeometricRepresentationItem
    {
    }

    /// <summary>
    /// IFC4 IfcCartesianPointList3D: points as rows of three coordinates.
    /// </summary>
    [Express("CoordList")]
    public class IfcCartesianPointList3D : IfcCartesianPointList
    {
        internal IfcCartesianPointList3D()
        {
            CoordList = new ItemSet<IItemSet<IfcLengthMeasure>>(this);
        }

        /// <summary>The points; each row is any item set of x, y, z.</summary>
        public IItemSet<IItemSet<IfcLengthMeasure>> CoordList { get; }
    }

    /// <summary>
    /// IFC4 IfcTessellatedItem.
    /// </summary>
    public abstract class IfcTessellatedItem : IfcGeometricRepresentationItem
    {
    }

    /// <summary>
    /// IFC4 IfcTessellatedFaceSet.
    /// </summary>
    [Express("Coordinates")]
    public abstract class IfcTessellatedFaceSet : IfcTessellatedItem
    {
        /// <summary>The points the faces index.</summary>
        public IfcCartesianPointList3D Coordinates { get; set; }
    }

    /// <summary>
    /// IFC4 IfcTriangulatedFaceSet: triangles as rows of three 1-based point indices.
    /// </summary>
    [Express("Normals", "Closed", "CoordIndex", "PnIndex")]
    public class IfcTriangulatedFaceSet : IfcTessellatedFaceSet
    {
        internal IfcTriangulatedFaceSet()
        {
            CoordIndex = new ItemSet<IItemSet<IfcPositiveInteger>>(this);
        }

        /// <summary>The triangles; each row is any item set of three point indices.</summary>
        public IItemSet<IItemSet<IfcPositiveInteger>> CoordIndex { get; }
    }
}

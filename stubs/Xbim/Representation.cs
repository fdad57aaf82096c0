// Stand-in for Xbim (IFC4 toolkit): the IFC4 representation entities (geometric context, shape and
// styled representations, product and material definition representations).
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.RepresentationResource
{
    /// <summary>
    /// IFC4 IfcRepresentationContext.
    /// </summary>
    [Express("ContextIdentifier", "ContextType")]
    public abstract class IfcRepresentationContext : PersistEntity
    {
        internal IfcLabel? ContextType { get; set; }
    }

    /// <summary>
    /// IFC4 IfcGeometricRepresentationContext: the coordinate space shapes are given in. The project
    /// gets a 3D "Model" context from <c>IfcProject.Initialize</c>.
    /// </summary>
    [Express("CoordinateSpaceDimension", "Precision", "WorldCoordinateSystem", "TrueNorth")]
    public class IfcGeometricRepresentationContext : IfcRepresentationContext
    {
        internal IfcGeometricRepresentationContext()
        {
        }

        internal long CoordinateSpaceDimension { get; set; }

        internal double? Precision { get; set; }

        internal IfcAxis2Placement3D WorldCoordinateSystem { get; set; }
    }

    /// <summary>
    /// IFC4 IfcRepresentation: items of one kind in one context.
    /// </summary>
    [Express("ContextOfItems", "RepresentationIdentifier", "RepresentationType", "Items")]
    public abstract class IfcRepresentation : PersistEntity
    {
        internal IfcRepresentation()
        {
            Items = new ItemSet<IfcRepresentationItem>(this);
        }

        /// <summary>The context of the items.</summary>
        public IfcRepresentationContext ContextOfItems { get; set; }

        /// <summary>Optional identifier, e.g. "Body".</summary>
        public IfcLabel? RepresentationIdentifier { get; set; }

        /// <summary>Optional type, e.g. "Tessellation".</summary>
        public IfcLabel? RepresentationType { get; set; }

        /// <summary>The items.</summary>
        public IItemSet<IfcRepresentationItem> Items { get; }
    }

    /// <summary>
    /// IFC4 IfcShapeModel.
    /// </summary>
    public abstract class IfcShapeModel : IfcRepresentation
    {
    }

    /// <summary>
    /// IFC4 IfcShapeRepresentation: geometry of a product.
    /// </summary>
    public class IfcShapeRepresentation : IfcShapeModel
    {
        internal IfcShapeRepresentation()
        {
        }
    }

    /// <summary>
    /// IFC4 IfcStyleModel.
    /// </summary>
    public abstract class IfcStyleModel : IfcRepresentation
    {
    }

    /// <summary>
    /// IFC4 IfcStyledRepresentation: styled items, e.g. the look of a material.
    /// </summary>
    public class IfcStyledRepresentation : IfcStyleModel
    {
        internal IfcStyledRepresentation()
        {
        }
    }

    /// <summary>
    /// IFC4 IfcProductRepresentation.
    /// </summary>
    [Express("Name", "Description", "Representations")]
    public abstract class IfcProductRepresentation : PersistEntity
    {
        internal IfcProductRepresentation()
        {
            Representations = new ItemSet<IfcRepresentation>(this);
        }

        /// <summary>Optional name.</summary>
        public IfcLabel? Name { get; set; }

        /// <summary>Optional description.</summary>
        public IfcText? Description { get; set; }

        /// <summary>The representations.</summary>
        public IItemSet<IfcRepresentation> Representations { get; }
    }

    /// <summary>
    /// IFC4 IfcProductDefinitionShape: the shape of a product.
    /// </summary>
    public class IfcProductDefinitionShape : IfcProductRepresentation
    {
        internal IfcProductDefinitionShape()
        {
        }
    }

    /// <summary>
    /// IFC4 IfcMaterialDefinitionRepresentation: how a material looks.
    /// </summary>
    [Express("RepresentedMaterial")]
    public class IfcMaterialDefinitionRepresentation : IfcProductRepresentation
    {
        internal IfcMaterialDefinitionRepresentation()
        {
        }

        /// <summary>The material.</summary>
        public IfcMaterial RepresentedMaterial { get; set; }
    }
}

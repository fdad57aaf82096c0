// Stand-in for Xbim (IFC4 toolkit): the IFC4 presentation entities that colour geometry (RGB colour,
// surface style with its shading/rendering, presentation style assignment, styled item) and the
// selects that let them nest.
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;

namespace Xbim.Ifc4.PresentationAppearanceResource
{
    /// <summary>
    /// IFC4 IfcStyleAssignmentSelect: what a styled item's Styles hold (a presentation style or a
    /// presentation style assignment).
    /// </summary>
    public interface IfcStyleAssignmentSelect
    {
    }

    /// <summary>
    /// IFC4 IfcPresentationStyleSelect: what a presentation style assignment holds.
    /// </summary>
    public interface IfcPresentationStyleSelect
    {
    }

    /// <summary>
    /// IFC4 IfcSurfaceStyleElementSelect: what a surface style holds (shading or rendering).
    /// </summary>
    public interface IfcSurfaceStyleElementSelect
    {
    }

    /// <summary>
    /// IFC4 IfcPresentationItem.
    /// </summary>
    public abstract class IfcPresentationItem : PersistEntity
    {
    }

    /// <summary>
    /// IFC4 IfcColourSpecification.
    /// </summary>
    [Express("Name")]
    public abstract class IfcColourSpecification : IfcPresentationItem
    {
        /// <summary>Optional colour name.</summary>
        public IfcLabel? Name { get; set; }
    }

    /// <summary>
    /// IFC4 IfcColourRgb: red, green and blue from 0 to 1.
    /// </summary>
    [Express("Red", "Green", "Blue")]
    public class IfcColourRgb : IfcColourSpecification
    {
        internal IfcColourRgb()
        {
        }

        /// <summary>Red intensity.</summary>
        public IfcNormalisedRatioMeasure Red { get; set; }

        /// <summary>Green intensity.</summary>
        public IfcNormalisedRatioMeasure Green { get; set; }

        /// <summary>Blue intensity.</summary>
        public IfcNormalisedRatioMeasure Blue { get; set; }
    }

    /// <summary>
    /// IFC4 IfcSurfaceStyleShading: a surface colour and its transparency.
    /// </summary>
    [Express("SurfaceColour", "Transparency")]
    public class IfcSurfaceStyleShading : IfcPresentationItem, IfcSurfaceStyleElementSelect
    {
        internal IfcSurfaceStyleShading()
        {
        }

        /// <summary>The surface colour.</summary>
        public IfcColourRgb SurfaceColour { get; set; }

        /// <summary>Optional transparency: 0 opaque, 1 fully transparent.</summary>
        public IfcNormalisedRatioMeasure? Transparency { get; set; }
    }

    /// <summary>
    /// IFC4 IfcSurfaceStyleRendering: shading plus reflectance colours. The reflectance method is
    /// written as NOTDEFINED.
    /// </summary>
    [Express("DiffuseColour", "TransmissionColour", "DiffuseTransmissionColour", "ReflectionColour",
        "SpecularColour", "SpecularHighlight", "ReflectanceMethod")]
    public class IfcSurfaceStyleRendering : IfcSurfaceStyleShading
    {
        internal IfcSurfaceStyleRendering()
        {
        }

        /// <summary>Optional diffuse colour.</summary>
        public IfcColourRgb DiffuseColour { get; set; }

        internal IfcReflectanceMethodEnum ReflectanceMethod { get; set; } = IfcReflectanceMethodEnum.NOTDEFINED;
    }

    /// <summary>
    /// IFC4 IfcPresentationStyle.
    /// </summary>
    [Express("Name")]
    public abstract class IfcPresentationStyle : PersistEntity, IfcStyleAssignmentSelect, IfcPresentationStyleSelect
    {
        /// <summary>Optional style name.</summary>
        public IfcLabel? Name { get; set; }
    }

    /// <summary>
    /// IFC4 IfcSurfaceStyle: how the sides of a surface look.
    /// </summary>
    [Express("Side", "Styles")]
    public class IfcSurfaceStyle : IfcPresentationStyle
    {
        internal IfcSurfaceStyle()
        {
            Styles = new ItemSet<IfcSurfaceStyleElementSelect>(this);
        }

        /// <summary>The sides styled.</summary>
        public IfcSurfaceSide Side { get; set; }

        /// <summary>The shading and rendering of the surface.</summary>
        public IItemSet<IfcSurfaceStyleElementSelect> Styles { get; }
    }

    /// <summary>
    /// IFC4 IfcPresentationStyleAssignment: a set of styles given to a styled item.
    /// </summary>
    [Express("Styles")]
    public class IfcPresentationStyleAssignment : PersistEntity, IfcStyleAssignmentSelect
    {
        internal IfcPresentationStyleAssignment()
        {
            Styles = new ItemSet<IfcPresentationStyleSelect>(this);
        }

        /// <summary>The styles.</summary>
        public IItemSet<IfcPresentationStyleSelect> Styles { get; }
    }

    /// <summary>
    /// IFC4 IfcStyledItem: gives styles to a representation item.
    /// </summary>
    [Express("Item", "Styles", "Name")]
    public class IfcStyledItem : IfcRepresentationItem
    {
        internal IfcStyledItem()
        {
            Styles = new ItemSet<IfcStyleAssignmentSelect>(this);
        }

        /// <summary>The item styled; unset for a style of a material.</summary>
        public IfcRepresentationItem Item { get; set; }

        /// <summary>The styles.</summary>
        public IItemSet<IfcStyleAssignmentSelect> Styles { get; }

        /// <summary>Optional name.</summary>
        public IfcLabel? Name { get; set; }
    }
}

namespace Xbim.Ifc4.PresentationOrganizationResource
{
    // Imported by the add-ins but no type of it is used.
    internal static class NamespaceMarker
    {
    }
}

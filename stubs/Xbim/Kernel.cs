// Stand-in for Xbim (IFC4 toolkit): the IFC4 kernel entities (root, objects, project, products,
// relations, property sets), spatial zones, building element proxies, single-value properties and
// materials. Each class lists its explicit IFC4 attributes in schema order with [Express(...)].
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MaterialResource;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc4.Kernel
{
    /// <summary>
    /// IFC4 IfcRoot: anything with a global id, owner history, name and description.
    /// </summary>
    [Express("GlobalId", "OwnerHistory", "Name", "Description")]
    public abstract class IfcRoot : PersistEntity, IIfcRoot
    {
        /// <summary>The global id, kept exactly as assigned.</summary>
        public IfcGloballyUniqueId GlobalId { get; set; }

        /// <summary>Optional name.</summary>
        public IfcLabel? Name { get; set; }

        /// <summary>Optional description.</summary>
        public IfcText? Description { get; set; }
    }

    /// <summary>
    /// IFC4 IfcObjectDefinition: objects and contexts, which relations aggregate and describe.
    /// </summary>
    public abstract class IfcObjectDefinition : IfcRoot
    {
    }

    /// <summary>
    /// IFC4 IfcObject.
    /// </summary>
    [Express("ObjectType")]
    public abstract class IfcObject : IfcObjectDefinition
    {
        /// <summary>Optional type of the object, as text.</summary>
        public IfcLabel? ObjectType { get; set; }
    }

    /// <summary>
    /// IFC4 IfcProduct: an object with a shape.
    /// </summary>
    [Express("ObjectPlacement", "Representation")]
    public abstract class IfcProduct : IfcObject
    {
        /// <summary>The product's shape.</summary>
        public IfcProductRepresentation Representation { get; set; }
    }

    /// <summary>
    /// IFC4 IfcContext: the frame (units, representation contexts) of the data.
    /// </summary>
    [Express("ObjectType", "LongName", "Phase", "RepresentationContexts", "UnitsInContext", Optional = "RepresentationContexts")]
    public abstract class IfcContext : IfcObjectDefinition
    {
        internal IfcContext()
        {
            RepresentationContexts = new ItemSet<IfcRepresentationContext>(this);
        }

        /// <summary>The units of the project, set up by <see cref="IfcProject.Initialize"/>.</summary>
        public IfcUnitAssignment UnitsInContext { get; set; }

        internal IItemSet<IfcRepresentationContext> RepresentationContexts { get; }
    }

    /// <summary>
    /// IFC4 IfcProject: the root of the model.
    /// </summary>
    public class IfcProject : IfcContext
    {
        internal IfcProject()
        {
        }

        /// <summary>
        /// Sets up the project's units and its 3D "Model" representation context. The unit
        /// assignment holds SI units: millimetre for length, square and cubic metre, radian,
        /// steradian, kilogram, second, degree Celsius and candela. The context is right-handed,
        /// placed at the origin, with precision 1E-05.
        /// </summary>
        public void Initialize(ProjectUnits units)
        {
            var instances = Model.Instances;
            var assignment = instances.New<IfcUnitAssignment>();
            void AddSiUnit(IfcUnitEnum type, IfcSIUnitName name, IfcSIPrefix? prefix) =>
                assignment.Units.Add(instances.New<IfcSIUnit>(unit =>
                {
                    unit.UnitType = type;
                    unit.Name = name;
                    unit.Prefix = prefix;
                }));

            AddSiUnit(IfcUnitEnum.LENGTHUNIT, IfcSIUnitName.METRE, IfcSIPrefix.MILLI);
            AddSiUnit(IfcUnitEnum.AREAUNIT, IfcSIUnitName.SQUARE_METRE, null);
            AddSiUnit(IfcUnitEnum.VOLUMEUNIT, IfcSIUnitName.CUBIC_METRE, null);
            AddSiUnit(IfcUnitEnum.PLANEANGLEUNIT, IfcSIUnitName.RADIAN, null);
            AddSiUnit(IfcUnitEnum.SOLIDANGLEUNIT, IfcSIUnitName.STERADIAN, null);
            AddSiUnit(IfcUnitEnum.MASSUNIT, IfcSIUnitName.GRAM, IfcSIPrefix.KILO);
            AddSiUnit(IfcUnitEnum.TIMEUNIT, IfcSIUnitName.SECOND, null);
            AddSiUnit(IfcUnitEnum.THERMODYNAMICTEMPERATUREUNIT, IfcSIUnitName.DEGREE_CELSIUS, null);
            AddSiUnit(IfcUnitEnum.LUMINOUSINTENSITYUNIT, IfcSIUnitName.CANDELA, null);
            UnitsInContext = assignment;

            var origin = instances.New<IfcCartesianPoint>(point => point.Coordinates.AddRange(new IfcLengthMeasure[] { 0d, 0d, 0d }));
            var placement = instances.New<IfcAxis2Placement3D>(axes => axes.Location = origin);
            RepresentationContexts.Add(instances.New<IfcGeometricRepresentationContext>(context =>
            {
                context.ContextType = "Model";
                context.CoordinateSpaceDimension = 3;
                context.Precision = 1E-05;
                context.WorldCoordinateSystem = placement;
            }));
        }
    }

    /// <summary>
    /// IFC4 IfcRelationship.
    /// </summary>
    public abstract class IfcRelationship : IfcRoot
    {
    }

    /// <summary>
    /// IFC4 IfcRelAggregates: a whole and its parts.
    /// </summary>
    [Express("RelatingObject", "RelatedObjects")]
    public class IfcRelAggregates : IfcRelationship
    {
        internal IfcRelAggregates()
        {
            RelatedObjects = new ItemSet<IfcObjectDefinition>(this);
        }

        /// <summary>The whole.</summary>
        public IfcObjectDefinition RelatingObject { get; set; }

        /// <summary>The parts.</summary>
        public IItemSet<IfcObjectDefinition> RelatedObjects { get; }
    }

    /// <summary>
    /// IFC4 IfcRelDefinesByProperties: assigns a property set to objects.
    /// </summary>
    [Express("RelatedObjects", "RelatingPropertyDefinition")]
    public class IfcRelDefinesByProperties : IfcRelationship
    {
        internal IfcRelDefinesByProperties()
        {
            RelatedObjects = new ItemSet<IfcObjectDefinition>(this);
        }

        /// <summary>The objects described.</summary>
        public IItemSet<IfcObjectDefinition> RelatedObjects { get; }

        /// <summary>The property set.</summary>
        public IfcPropertySetDefinition RelatingPropertyDefinition { get; set; }
    }

    /// <summary>
    /// IFC4 IfcPropertyDefinition.
    /// </summary>
    public abstract class IfcPropertyDefinition : IfcRoot
    {
    }

    /// <summary>
    /// IFC4 IfcPropertySetDefinition.
    /// </summary>
    public abstract class IfcPropertySetDefinition : IfcPropertyDefinition
    {
    }

    /// <summary>
    /// IFC4 IfcPropertySet: named properties.
    /// </summary>
    [Express("HasProperties")]
    public class IfcPropertySet : IfcPropertySetDefinition
    {
        internal IfcPropertySet()
        {
            HasProperties = new ItemSet<IfcProperty>(this);
        }

        /// <summary>The properties.</summary>
        public IItemSet<IfcProperty> HasProperties { get; }
    }
}

namespace Xbim.Ifc4.ProductExtension
{
    /// <summary>
    /// IFC4 IfcSpatialElement.
    /// </summary>
    [Express("LongName")]
    public abstract class IfcSpatialElement : IfcProduct
    {
    }

    /// <summary>
    /// IFC4 IfcSpatialZone: a non-hierarchical zone, here one per tree path segment.
    /// </summary>
    [Express("PredefinedType")]
    public class IfcSpatialZone : IfcSpatialElement
    {
        internal IfcSpatialZone()
        {
        }

        /// <summary>Optional kind of zone.</summary>
        public IfcSpatialZoneTypeEnum? PredefinedType { get; set; }
    }

    /// <summary>
    /// IFC4 IfcElement.
    /// </summary>
    [Express("Tag")]
    public abstract class IfcElement : IfcProduct
    {
    }

    /// <summary>
    /// IFC4 IfcRelAssociatesMaterial: assigns a material to objects.
    /// </summary>
    [Express("RelatedObjects", "RelatingMaterial")]
    public class IfcRelAssociatesMaterial : IfcRelationship
    {
        internal IfcRelAssociatesMaterial()
        {
            RelatedObjects = new ItemSet<IfcObjectDefinition>(this);
        }

        /// <summary>The objects.</summary>
        public IItemSet<IfcObjectDefinition> RelatedObjects { get; }

        /// <summary>The material.</summary>
        public IfcMaterial RelatingMaterial { get; set; }
    }
}

namespace Xbim.Ifc4.SharedBldgElements
{
    /// <summary>
    /// IFC4 IfcBuildingElement.
    /// </summary>
    public abstract class IfcBuildingElement : IfcElement
    {
    }

    /// <summary>
    /// IFC4 IfcBuildingElementProxy: a building element of no specific kind.
    /// </summary>
    [Express("PredefinedType")]
    public class IfcBuildingElementProxy : IfcBuildingElement
    {
        internal IfcBuildingElementProxy()
        {
        }
    }
}

namespace Xbim.Ifc4.PropertyResource
{
    /// <summary>
    /// IFC4 IfcProperty.
    /// </summary>
    [Express("Name", "Description")]
    public abstract class IfcProperty : PersistEntity
    {
        /// <summary>The property name.</summary>
        public IfcIdentifier Name { get; set; }
    }

    /// <summary>
    /// IFC4 IfcPropertySingleValue: a name and one value.
    /// </summary>
    [Express("NominalValue", "Unit")]
    public class IfcPropertySingleValue : IfcProperty
    {
        internal IfcPropertySingleValue()
        {
        }

        /// <summary>The value, written typed, e.g. IFCLABEL('x').</summary>
        public IfcValue NominalValue { get; set; }
    }
}

namespace Xbim.Ifc4.MaterialResource
{
    /// <summary>
    /// IFC4 IfcMaterial.
    /// </summary>
    [Express("Name", "Description", "Category")]
    public class IfcMaterial : PersistEntity
    {
        internal IfcMaterial()
        {
        }

        /// <summary>The material name.</summary>
        public IfcLabel Name { get; set; }

        /// <summary>Optional description.</summary>
        public IfcText? Description { get; set; }
    }
}

namespace Xbim.Ifc4.SharedComponentElements
{
    // Imported by the add-ins but no type of it is used.
    internal static class NamespaceMarker
    {
    }
}

namespace Xbim.Ifc4.BuildingControlsDomain
{
    // Imported by the add-ins but no type of it is used.
    internal static class NamespaceMarker
    {
    }
}

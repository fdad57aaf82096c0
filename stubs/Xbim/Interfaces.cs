// Stand-in for Xbim (IFC4 toolkit): Xbim.Ifc4.Interfaces, the IFC4 enumerations the add-ins use (with
// all their schema values, so files read back whole) and the read-only entity views IIfcRoot and
// IIfcRepresentationItem.
using Xbim.Common;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc4.Interfaces
{
    /// <summary>
    /// Any IFC4 rooted entity: objects, relations, property definitions.
    /// </summary>
    public interface IIfcRoot : IPersistEntity
    {
        /// <summary>
        /// The entity's global id.
        /// </summary>
        IfcGloballyUniqueId GlobalId { get; }
    }

    /// <summary>
    /// Any IFC4 representation item: geometry, styled items.
    /// </summary>
    public interface IIfcRepresentationItem : IPersistEntity
    {
    }

    /// <summary>
    /// The named conversion-based length units that <c>IfcUnitAssignment.SetOrChangeConversionUnit</c>
    /// can create.
    /// </summary>
    public enum ConversionBasedUnit
    {
        /// <summary>0.3048 m, written as 'FOOT'.</summary>
        Foot,

        /// <summary>0.0254 m, written as 'INCH'.</summary>
        Inch,

        /// <summary>0.9144 m, written as 'YARD'.</summary>
        Yard,

        /// <summary>1609.344 m, written as 'MILE'.</summary>
        Mile
    }

    /// <summary>IFC4 IfcSurfaceSide.</summary>
    public enum IfcSurfaceSide
    {
        /// <summary>The side the surface normal points to.</summary>
        POSITIVE,

        /// <summary>The other side.</summary>
        NEGATIVE,

        /// <summary>Both sides.</summary>
        BOTH
    }

    /// <summary>IFC4 IfcSpatialZoneTypeEnum.</summary>
    public enum IfcSpatialZoneTypeEnum
    {
        /// <summary>Construction zone.</summary>
        CONSTRUCTION,

        /// <summary>Fire safety zone.</summary>
        FIRESAFETY,

        /// <summary>Lighting zone.</summary>
        LIGHTING,

        /// <summary>Occupancy zone.</summary>
        OCCUPANCY,

        /// <summary>Security zone.</summary>
        SECURITY,

        /// <summary>Thermal zone.</summary>
        THERMAL,

        /// <summary>Transport zone.</summary>
        TRANSPORT,

        /// <summary>Ventilation zone.</summary>
        VENTILATION,

        /// <summary>User-defined zone.</summary>
        USERDEFINED,

        /// <summary>Undefined zone.</summary>
        NOTDEFINED
    }

    /// <summary>IFC4 IfcUnitEnum.</summary>
    public enum IfcUnitEnum
    {
        /// <summary>Absorbed dose.</summary>
        ABSORBEDDOSEUNIT,
        /// <summary>Amount of substance.</summary>
        AMOUNTOFSUBSTANCEUNIT,
        /// <summary>Area.</summary>
        AREAUNIT,
        /// <summary>Dose equivalent.</summary>
        DOSEEQUIVALENTUNIT,
        /// <summary>Electric capacitance.</summary>
        ELECTRICCAPACITANCEUNIT,
        /// <summary>Electric charge.</summary>
        ELECTRICCHARGEUNIT,
        /// <summary>Electric conductance.</summary>
        ELECTRICCONDUCTANCEUNIT,
        /// <summary>Electric current.</summary>
        ELECTRICCURRENTUNIT,
        /// <summary>Electric resistance.</summary>
        ELECTRICRESISTANCEUNIT,
        /// <summary>Electric voltage.</summary>
        ELECTRICVOLTAGEUNIT,
        /// <summary>Energy.</summary>
        ENERGYUNIT,
        /// <summary>Force.</summary>
        FORCEUNIT,
        /// <summary>Frequency.</summary>
        FREQUENCYUNIT,
        /// <summary>Illuminance.</summary>
        ILLUMINANCEUNIT,
        /// <summary>Inductance.</summary>
        INDUCTANCEUNIT,
        /// <summary>Length.</summary>
        LENGTHUNIT,
        /// <summary>Luminous flux.</summary>
        LUMINOUSFLUXUNIT,
        /// <summary>Luminous intensity.</summary>
        LUMINOUSINTENSITYUNIT,
        /// <summary>Magnetic flux density.</summary>
        MAGNETICFLUXDENSITYUNIT,
        /// <summary>Magnetic flux.</summary>
        MAGNETICFLUXUNIT,
        /// <summary>Mass.</summary>
        MASSUNIT,
        /// <summary>Plane angle.</summary>
        PLANEANGLEUNIT,
        /// <summary>Power.</summary>
        POWERUNIT,
        /// <summary>Pressure.</summary>
        PRESSUREUNIT,
        /// <summary>Radioactivity.</summary>
        RADIOACTIVITYUNIT,
        /// <summary>Solid angle.</summary>
        SOLIDANGLEUNIT,
        /// <summary>Thermodynamic temperature.</summary>
        THERMODYNAMICTEMPERATUREUNIT,
        /// <summary>Time.</summary>
        TIMEUNIT,
        /// <summary>Volume.</summary>
        VOLUMEUNIT,
        /// <summary>User-defined.</summary>
        USERDEFINED
    }

    /// <summary>IFC4 IfcSIUnitName.</summary>
    public enum IfcSIUnitName
    {
        /// <summary>A.</summary>
        AMPERE,
        /// <summary>Bq.</summary>
        BECQUEREL,
        /// <summary>cd.</summary>
        CANDELA,
        /// <summary>C.</summary>
        COULOMB,
        /// <summary>m³.</summary>
        CUBIC_METRE,
        /// <summary>°C.</summary>
        DEGREE_CELSIUS,
        /// <summary>F.</summary>
        FARAD,
        /// <summary>g.</summary>
        GRAM,
        /// <summary>Gy.</summary>
        GRAY,
        /// <summary>H.</summary>
        HENRY,
        /// <summary>Hz.</summary>
        HERTZ,
        /// <summary>J.</summary>
        JOULE,
        /// <summary>K.</summary>
        KELVIN,
        /// <summary>lm.</summary>
        LUMEN,
        /// <summary>lx.</summary>
        LUX,
        /// <summary>m.</summary>
        METRE,
        /// <summary>mol.</summary>
        MOLE,
        /// <summary>N.</summary>
        NEWTON,
        /// <summary>Ω.</summary>
        OHM,
        /// <summary>Pa.</summary>
        PASCAL,
        /// <summary>rad.</summary>
        RADIAN,
        /// <summary>s.</summary>
        SECOND,
        /// <summary>S.</summary>
        SIEMENS,
        /// <summary>Sv.</summary>
        SIEVERT,
        /// <summary>m².</summary>
        SQUARE_METRE,
        /// <summary>sr.</summary>
        STERADIAN,
        /// <summary>T.</summary>
        TESLA,
        /// <summary>V.</summary>
        VOLT,
        /// <summary>W.</summary>
        WATT,
        /// <summary>Wb.</summary>
        WEBER
    }

    /// <summary>IFC4 IfcSIPrefix.</summary>
    public enum IfcSIPrefix
    {
        /// <summary>10^18.</summary>
        EXA,
        /// <summary>10^15.</summary>
        PETA,
        /// <summary>10^12.</summary>
        TERA,
        /// <summary>10^9.</summary>
        GIGA,
        /// <summary>10^6.</summary>
        MEGA,
        /// <summary>10^3.</summary>
        KILO,
        /// <summary>10^2.</summary>
        HECTO,
        /// <summary>10^1.</summary>
        DECA,
        /// <summary>10^-1.</summary>
        DECI,
        /// <summary>10^-2.</summary>
        CENTI,
        /// <summary>10^-3.</summary>
        MILLI,
        /// <summary>10^-6.</summary>
        MICRO,
        /// <summary>10^-9.</summary>
        NANO,
        /// <summary>10^-12.</summary>
        PICO,
        /// <summary>10^-15.</summary>
        FEMTO,
        /// <summary>10^-18.</summary>
        ATTO
    }

    /// <summary>IFC4 IfcReflectanceMethodEnum; every rendering style writes one (NOTDEFINED here).</summary>
    internal enum IfcReflectanceMethodEnum
    {
        BLINN,
        FLAT,
        GLASS,
        MATT,
        METAL,
        MIRROR,
        PHONG,
        PLASTIC,
        STRAUSS,
        NOTDEFINED
    }
}

// Stand-in for Xbim (IFC4 toolkit): the IFC4 unit entities (unit assignment, SI and conversion-based
// units, measure with unit, dimensional exponents) and the unit helpers of IfcUnitAssignment.
using System;
using System.Linq;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc4.MeasureResource
{
    /// <summary>
    /// IFC4 IfcUnitAssignment: the units of a project, at most one per unit type.
    /// </summary>
    [Express("Units")]
    public class IfcUnitAssignment : PersistEntity
    {
        internal IfcUnitAssignment()
        {
            Units = new ItemSet<IfcUnit>(this);
        }

        /// <summary>The units.</summary>
        public IItemSet<IfcUnit> Units { get; }

        /// <summary>
        /// The full name of the length unit, e.g. "MILLIMETRE", "METRE" or "FOOT"; empty when the
        /// assignment has no length unit.
        /// </summary>
        public string LengthUnitName => Units.OfType<IfcNamedUnit>().FirstOrDefault(unit => unit.UnitType == IfcUnitEnum.LENGTHUNIT)?.FullName ?? string.Empty;

        /// <summary>
        /// Makes the unit of <paramref name="unitType"/> the SI unit given: an SI unit already there
        /// is changed in place, any other unit of that type is replaced by a new SI unit.
        /// </summary>
        public void SetOrChangeSiUnit(IfcUnitEnum unitType, IfcSIUnitName siUnitName, IfcSIPrefix? siUnitPrefix)
        {
            var existing = Units.OfType<IfcNamedUnit>().FirstOrDefault(unit => unit.UnitType == unitType);
            if (existing is IfcSIUnit siUnit)
            {
                siUnit.Name = siUnitName;
                siUnit.Prefix = siUnitPrefix;
                return;
            }

            RemoveUnit(existing);
            Units.Add(Model.Instances.New<IfcSIUnit>(unit =>
            {
                unit.UnitType = unitType;
                unit.Name = siUnitName;
                unit.Prefix = siUnitPrefix;
            }));
        }

        /// <summary>
        /// Replaces the unit of <paramref name="unitType"/> (which must be LENGTHUNIT) with the named
        /// conversion-based unit, defined as a length measure of metres.
        /// </summary>
        public void SetOrChangeConversionUnit(IfcUnitEnum unitType, ConversionBasedUnit conversionUnit)
        {
            if (unitType != IfcUnitEnum.LENGTHUNIT)
            {
                throw new ArgumentException($"{conversionUnit} is a length unit, not a {unitType}.", nameof(unitType));
            }

            double metres;
            switch (conversionUnit)
            {
                case ConversionBasedUnit.Foot:
                    metres = 0.3048;
                    break;
                case ConversionBasedUnit.Inch:
                    metres = 0.0254;
                    break;
                case ConversionBasedUnit.Yard:
                    metres = 0.9144;
                    break;
                case ConversionBasedUnit.Mile:
                    metres = 1609.344;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(conversionUnit));
            }

            RemoveUnit(Units.OfType<IfcNamedUnit>().FirstOrDefault(unit => unit.UnitType == unitType));
            var instances = Model.Instances;
            Units.Add(instances.New<IfcConversionBasedUnit>(unit =>
            {
                unit.UnitType = unitType;
                unit.Name = new IfcLabel(conversionUnit.ToString().ToUpperInvariant());
                unit.ConversionFactor = instances.New<IfcMeasureWithUnit>(measure =>
                {
                    measure.ValueComponent = new IfcLengthMeasure(metres);
                    measure.UnitComponent = instances.New<IfcSIUnit>(metre =>
                    {
                        metre.UnitType = IfcUnitEnum.LENGTHUNIT;
                        metre.Name = IfcSIUnitName.METRE;
                    });
                });
                unit.Dimensions = instances.New<IfcDimensionalExponents>(dimensions => dimensions.LengthExponent = 1);
            }));
        }

        private void RemoveUnit(IfcNamedUnit unit)
        {
            if (unit != null)
            {
                Units.Remove(unit);
                Model.Delete(unit);
            }
        }
    }

    /// <summary>
    /// IFC4 IfcNamedUnit: a unit of one unit type.
    /// </summary>
    [Express("Dimensions", "UnitType")]
    public abstract class IfcNamedUnit : PersistEntity, IfcUnit
    {
        /// <summary>The quantity the unit measures.</summary>
        public IfcUnitEnum UnitType { get; set; }

        /// <summary>The unit's name as written, e.g. "MILLIMETRE" or "FOOT".</summary>
        public abstract string FullName { get; }
    }

    /// <summary>
    /// IFC4 IfcSIUnit: an SI unit with an optional prefix. Its dimensions are derived from the name,
    /// so they are written as <c>*</c>.
    /// </summary>
    [Express("Prefix", "Name", Derived = "Dimensions")]
    public class IfcSIUnit : IfcNamedUnit
    {
        internal IfcSIUnit()
        {
        }

        /// <summary>Optional prefix, e.g. MILLI.</summary>
        public IfcSIPrefix? Prefix { get; set; }

        /// <summary>The SI unit.</summary>
        public IfcSIUnitName Name { get; set; }

        /// <summary>Prefix and name together, e.g. "MILLIMETRE".</summary>
        public override string FullName => (Prefix?.ToString() ?? string.Empty) + Name;
    }

    /// <summary>
    /// IFC4 IfcConversionBasedUnit: a named unit defined as a multiple of another unit.
    /// </summary>
    [Express("Name", "ConversionFactor")]
    public class IfcConversionBasedUnit : IfcNamedUnit
    {
        internal IfcConversionBasedUnit()
        {
        }

        /// <summary>The dimensional exponents of the unit.</summary>
        public IfcDimensionalExponents Dimensions { get; set; }

        /// <summary>The unit's name, e.g. "FOOT".</summary>
        public IfcLabel Name { get; set; }

        /// <summary>How much of which unit one of this unit is.</summary>
        public IfcMeasureWithUnit ConversionFactor { get; set; }

        /// <summary>The name.</summary>
        public override string FullName => Name.ToString();
    }

    /// <summary>
    /// IFC4 IfcMeasureWithUnit: a value and its unit.
    /// </summary>
    [Express("ValueComponent", "UnitComponent")]
    public class IfcMeasureWithUnit : PersistEntity
    {
        internal IfcMeasureWithUnit()
        {
        }

        /// <summary>The value, written typed, e.g. IFCLENGTHMEASURE(0.3048).</summary>
        public IfcValue ValueComponent { get; set; }

        /// <summary>The unit of the value.</summary>
        public IfcUnit UnitComponent { get; set; }
    }

    /// <summary>
    /// IFC4 IfcDimensionalExponents: the exponents of the seven SI base quantities.
    /// </summary>
    [Express("LengthExponent", "MassExponent", "TimeExponent", "ElectricCurrentExponent",
        "ThermodynamicTemperatureExponent", "AmountOfSubstanceExponent", "LuminousIntensityExponent")]
    public class IfcDimensionalExponents : PersistEntity
    {
        internal IfcDimensionalExponents()
        {
        }

        /// <summary>Length exponent.</summary>
        public int LengthExponent { get; set; }

        /// <summary>Mass exponent.</summary>
        public int MassExponent { get; set; }

        /// <summary>Time exponent.</summary>
        public int TimeExponent { get; set; }

        /// <summary>Electric current exponent.</summary>
        public int ElectricCurrentExponent { get; set; }

        /// <summary>Thermodynamic temperature exponent.</summary>
        public int ThermodynamicTemperatureExponent { get; set; }

        /// <summary>Amount of substance exponent.</summary>
        public int AmountOfSubstanceExponent { get; set; }

        /// <summary>Luminous intensity exponent.</summary>
        public int LuminousIntensityExponent { get; set; }
    }
}

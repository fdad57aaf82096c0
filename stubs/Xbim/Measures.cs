// Stand-in for Xbim (IFC4 toolkit): the IFC4 defined types (labels, texts, identifiers, measures,
// GlobalId) as value types, with the conversions the add-ins use, and the IfcValue / IfcUnit selects.
using System;
using System.Globalization;
using Xbim.Common;

namespace Xbim.Common
{
    /// <summary>
    /// A defined-type value: <see cref="Value"/> is the plain STEP value (string, double, long or
    /// bool), and the type's name in upper case is its STEP type name, as in <c>IFCLABEL('x')</c>.
    /// </summary>
    internal interface IStepValue
    {
        object Value { get; }
    }
}

namespace Xbim.Ifc4.MeasureResource
{
    /// <summary>
    /// The IFC4 IfcValue select: any measure or simple value, e.g. a property's nominal value.
    /// </summary>
    public interface IfcValue
    {
    }

    /// <summary>
    /// The IFC4 IfcUnit select: a unit an assignment or a measure refers to.
    /// </summary>
    public interface IfcUnit
    {
    }

    /// <summary>
    /// IFC4 IfcLabel: a short name.
    /// </summary>
    public readonly struct IfcLabel : IfcValue, IStepValue
    {
        private readonly string _value;

        /// <summary>Creates the label.</summary>
        public IfcLabel(string value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>Wraps a string.</summary>
        public static implicit operator IfcLabel(string value) => new IfcLabel(value);

        /// <summary>The text, or an empty string when unset.</summary>
        public override string ToString() => _value ?? string.Empty;
    }

    /// <summary>
    /// IFC4 IfcText: a descriptive text of any length.
    /// </summary>
    public readonly struct IfcText : IfcValue, IStepValue
    {
        private readonly string _value;

        /// <summary>Creates the text.</summary>
        public IfcText(string value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>The text, or an empty string when unset.</summary>
        public override string ToString() => _value ?? string.Empty;
    }

    /// <summary>
    /// IFC4 IfcIdentifier: an identifying name, e.g. a property name.
    /// </summary>
    public readonly struct IfcIdentifier : IfcValue, IStepValue
    {
        private readonly string _value;

        /// <summary>Creates the identifier.</summary>
        public IfcIdentifier(string value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>The text, or an empty string when unset.</summary>
        public override string ToString() => _value ?? string.Empty;
    }

    /// <summary>
    /// IFC4 IfcBoolean.
    /// </summary>
    public readonly struct IfcBoolean : IfcValue, IStepValue
    {
        private readonly bool _value;

        /// <summary>Creates the value.</summary>
        public IfcBoolean(bool value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>"true" or "false".</summary>
        public override string ToString() => _value ? "true" : "false";
    }

    /// <summary>
    /// IFC4 IfcInteger.
    /// </summary>
    public readonly struct IfcInteger : IfcValue, IStepValue
    {
        private readonly long _value;

        /// <summary>Creates the value.</summary>
        public IfcInteger(long value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>The number in invariant culture.</summary>
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IFC4 IfcPositiveInteger, e.g. a 1-based index into a point list.
    /// </summary>
    public readonly struct IfcPositiveInteger : IfcValue, IStepValue
    {
        private readonly long _value;

        /// <summary>Creates the value.</summary>
        public IfcPositiveInteger(long value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>Wraps an integer.</summary>
        public static implicit operator IfcPositiveInteger(long value) => new IfcPositiveInteger(value);

        /// <summary>The number in invariant culture.</summary>
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IFC4 IfcReal.
    /// </summary>
    public readonly struct IfcReal : IfcValue, IStepValue
    {
        private readonly double _value;

        /// <summary>Creates the value.</summary>
        public IfcReal(double value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>The number in invariant culture, round-trippable.</summary>
        public override string ToString() => _value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IFC4 IfcLengthMeasure, in the project's length unit.
    /// </summary>
    public readonly struct IfcLengthMeasure : IfcValue, IStepValue
    {
        private readonly double _value;

        /// <summary>Creates the value.</summary>
        public IfcLengthMeasure(double value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>Wraps a number.</summary>
        public static implicit operator IfcLengthMeasure(double value) => new IfcLengthMeasure(value);

        /// <summary>The number in invariant culture, round-trippable, so double.Parse reads it back.</summary>
        public override string ToString() => _value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IFC4 IfcAreaMeasure.
    /// </summary>
    public readonly struct IfcAreaMeasure : IfcValue, IStepValue
    {
        private readonly double _value;

        /// <summary>Creates the value.</summary>
        public IfcAreaMeasure(double value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>The number in invariant culture, round-trippable.</summary>
        public override string ToString() => _value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IFC4 IfcVolumeMeasure.
    /// </summary>
    public readonly struct IfcVolumeMeasure : IfcValue, IStepValue
    {
        private readonly double _value;

        /// <summary>Creates the value.</summary>
        public IfcVolumeMeasure(double value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>The number in invariant culture, round-trippable.</summary>
        public override string ToString() => _value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// IFC4 IfcNormalisedRatioMeasure: a ratio from 0 to 1, e.g. a colour channel or a
    /// transparency. Converts to and from double both ways, and formats like a double.
    /// </summary>
    public readonly struct IfcNormalisedRatioMeasure : IfcValue, IStepValue, IFormattable
    {
        private readonly double _value;

        /// <summary>Creates the value.</summary>
        public IfcNormalisedRatioMeasure(double value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>Wraps a number.</summary>
        public static implicit operator IfcNormalisedRatioMeasure(double value) => new IfcNormalisedRatioMeasure(value);

        /// <summary>The number.</summary>
        public static implicit operator double(IfcNormalisedRatioMeasure value) => value._value;

        /// <summary>The number in invariant culture, round-trippable.</summary>
        public override string ToString() => _value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>The number formatted like a double, e.g. with "F5".</summary>
        public string ToString(string format, IFormatProvider formatProvider) => _value.ToString(format, formatProvider);
    }
}

namespace Xbim.Ifc4.UtilityResource
{
    /// <summary>
    /// IFC4 IfcGloballyUniqueId. The text is kept exactly as assigned, so it reads back and
    /// compares as the same string.
    /// </summary>
    public readonly struct IfcGloballyUniqueId : IStepValue
    {
        private readonly string _value;

        /// <summary>Creates the id.</summary>
        public IfcGloballyUniqueId(string value)
        {
            _value = value;
        }

        object IStepValue.Value => _value;

        /// <summary>
        /// The 22-character IFC form of a GUID: its 16 bytes as one 128-bit number, written in
        /// base 64 with the alphabet "0-9A-Za-z_$", first the top 2 bits, then 21 groups of 6.
        /// </summary>
        public static string ConvertToBase64(Guid guid)
        {
            const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
            var hex = guid.ToString("N");
            var high = ulong.Parse(hex.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var low = ulong.Parse(hex.Substring(16), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var chars = new char[22];
            for (var i = 21; i >= 0; i--)
            {
                chars[i] = alphabet[(int)(low & 63)];
                low = (low >> 6) | (high << 58);
                high >>= 6;
            }

            return new string(chars);
        }

        /// <summary>Wraps a string.</summary>
        public static implicit operator IfcGloballyUniqueId(string value) => new IfcGloballyUniqueId(value);

        /// <summary>The id text, or an empty string when unset.</summary>
        public override string ToString() => _value ?? string.Empty;
    }
}

/*
 * Holds one property value as an immutable tagged record. Kind says which typed field is
 * meaningful, the other fields stay at their defaults, and DisplayValue always carries an
 * invariant-culture text form. Instances come only from the static factories, one per kind.
 */
using System;
using System.Globalization;

namespace DWGExporter
{
    internal sealed class NavisPropertyValueRecord
    {
        private NavisPropertyValueRecord(NavisPropertyValueKind kind, string displayValue, bool booleanValue, int integerValue, double numericValue, DateTime dateTimeValue)
        {
            Kind = kind;
            // Null display text is stored as empty, so DisplayValue is never null.
            DisplayValue = displayValue ?? string.Empty;
            BooleanValue = booleanValue;
            IntegerValue = integerValue;
            NumericValue = numericValue;
            DateTimeValue = dateTimeValue;
        }

        /// <summary>
        /// Kind is the only way to know which of the typed properties below holds the value.
        /// </summary>
        public NavisPropertyValueKind Kind { get; }

        public string DisplayValue { get; }

        public bool BooleanValue { get; }

        public int IntegerValue { get; }

        public double NumericValue { get; }

        public DateTime DateTimeValue { get; }

        /// <summary>
        /// The text is kept as given, and a Text record leaves all typed fields at their defaults.
        /// </summary>
        public static NavisPropertyValueRecord FromText(string value)
        {
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.Text,
                value ?? string.Empty,
                false,
                0,
                0.0,
                default(DateTime));
        }

        public static NavisPropertyValueRecord FromBoolean(bool value)
        {
            // Booleans display as "Yes" or "No" regardless of culture.
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.Boolean,
                value ? "Yes" : "No",
                value,
                0,
                0.0,
                default(DateTime));
        }

        public static NavisPropertyValueRecord FromInteger(int value)
        {
            // Integers fill both IntegerValue and NumericValue, so numeric readers can treat
            // integers and reals alike.
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.Integer,
                value.ToString(CultureInfo.InvariantCulture),
                false,
                value,
                value,
                default(DateTime));
        }

        public static NavisPropertyValueRecord FromReal(double value)
        {
            // "G17" prints enough digits to round-trip the double, so 0.1 becomes
            // "0.10000000000000001"; invariant culture keeps the decimal separator a dot.
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.Real,
                value.ToString("G17", CultureInfo.InvariantCulture),
                false,
                0,
                value,
                default(DateTime));
        }

        public static NavisPropertyValueRecord FromLength(double value)
        {
            // Length, area and volume are stored exactly like Real, and only Kind tells them
            // apart.
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.Length,
                value.ToString("G17", CultureInfo.InvariantCulture),
                false,
                0,
                value,
                default(DateTime));
        }

        public static NavisPropertyValueRecord FromArea(double value)
        {
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.Area,
                value.ToString("G17", CultureInfo.InvariantCulture),
                false,
                0,
                value,
                default(DateTime));
        }

        public static NavisPropertyValueRecord FromVolume(double value)
        {
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.Volume,
                value.ToString("G17", CultureInfo.InvariantCulture),
                false,
                0,
                value,
                default(DateTime));
        }

        public static NavisPropertyValueRecord FromDateTime(DateTime value)
        {
            // "O" writes the round-trip ISO 8601 form with fractional seconds, adding an offset or
            // Z when the DateTime kind carries one.
            return new NavisPropertyValueRecord(
                NavisPropertyValueKind.DateTime,
                value.ToString("O", CultureInfo.InvariantCulture),
                false,
                0,
                0.0,
                value);
        }
    }
}

/*
 * Finds the active document's linear unit and the application's display-unit preferences, builds
 * readable labels, and turns unit enums or free-text unit names into millimeter factors.
 * GetCurrentLinearUnitContext gathers these into one NavisLinearUnitContext snapshot. When the
 * preferences cannot be read, it falls back to the document unit in decimal form. Unit names are
 * reduced to lowercase letters and digits before matching. Because of this, labels from
 * GetDisplayUnitLabel such as "Feet and Inches Fractions" resolve back to a factor. Unrecognized
 * units get 1.0, which treats them as millimeters.
 */
using Autodesk.Navisworks.Api;
using System;
using System.Text;
using Interop = Autodesk.Navisworks.Api.Interop;

namespace DWGExporter
{
    /// <summary>
    /// An immutable snapshot. The document factor is fixed when the struct is built. The display
    /// factor and both unit names are computed again on each access.
    /// </summary>
    internal readonly struct NavisLinearUnitContext
    {
        public NavisLinearUnitContext(
            Autodesk.Navisworks.Api.Units documentUnit,
            double documentUnitToMillimeters,
            Autodesk.Navisworks.Api.Units displayUnit,
            Interop.LcOaUnitLinearDisplayFormat displayFormat,
            string displayLabel)
        {
            DocumentUnit = documentUnit;
            DocumentUnitToMillimeters = documentUnitToMillimeters;
            DisplayUnit = displayUnit;
            DisplayFormat = displayFormat;
            // A null label becomes an empty string, so callers do not need a null check.
            DisplayLabel = displayLabel ?? string.Empty;
        }

        public Autodesk.Navisworks.Api.Units DocumentUnit { get; }

        public double DocumentUnitToMillimeters { get; }

        public Autodesk.Navisworks.Api.Units DisplayUnit { get; }

        public Interop.LcOaUnitLinearDisplayFormat DisplayFormat { get; }

        public string DisplayLabel { get; }

        public string DocumentUnitDisplayName => UnitUtils.GetDocumentUnitDisplayName(DocumentUnit);

        /// <summary>
        /// Gives the plain unit name even when DisplayFormat is a feet-and-inches style.
        /// DisplayLabel carries the text that reflects the format.
        /// </summary>
        public string DisplayUnitDisplayName => UnitUtils.GetDocumentUnitDisplayName(DisplayUnit);

        public double DisplayUnitToMillimeters => UnitUtils.GetLinearToMillimeterFactor(DisplayUnit);
    }

    /// <summary>
    /// Utility methods for document unit discovery and conversion.
    /// </summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Gets the current Navisworks document's unit.
        /// </summary>
        /// <returns>The document unit or millimeters when no document is active.</returns>
        public static Autodesk.Navisworks.Api.Units GetDocumentUnits()
        {
            return Application.ActiveDocument?.Units ?? Autodesk.Navisworks.Api.Units.Millimeters;
        }

        /// <summary>
        /// Example: a document in meters gives DocumentUnitToMillimeters 1000. If the format
        /// preference is FeetAndInches, DisplayLabel is "Feet and Inches" whatever display unit is
        /// returned.
        /// </summary>
        internal static NavisLinearUnitContext GetCurrentLinearUnitContext()
        {
            var documentUnit = GetDocumentUnits();
            var documentUnitToMillimeters = GetLinearToMillimeterFactor(documentUnit);
            var displayUnit = documentUnit;
            var displayFormat = Interop.LcOaUnitLinearDisplayFormat.DecimalUnits;

            try
            {
                // These read the application's preferences, not the document, so the display unit
                // can differ from the document unit.
                displayUnit = Interop.LcOaUnitProps.GetLinearUnitPref();
                displayFormat = Interop.LcOaUnitProps.GetLinearFormatPref();
            }
            catch
            {
                // Both values are reset even when only the format call threw. The result therefore
                // pairs both preferences or both defaults, never a mix of the two.
                displayUnit = documentUnit;
                displayFormat = Interop.LcOaUnitLinearDisplayFormat.DecimalUnits;
            }

            return new NavisLinearUnitContext(
                documentUnit,
                documentUnitToMillimeters,
                displayUnit,
                displayFormat,
                GetDisplayUnitLabel(displayUnit, displayFormat));
        }

        /// <summary>
        /// Gets the current Navisworks document's unit name.
        /// </summary>
        /// <returns>The unit name as a string (e.g., "Millimeters", "Meters").</returns>
        public static string GetDocumentUnitName()
        {
            // Returns the enum's own name, which can differ from GetDocumentUnitDisplayName:
            // "Microinches" here versus "MicroInches" there.
            return GetDocumentUnits().ToString();
        }

        public static string GetDocumentUnitDisplayName()
        {
            return GetDocumentUnitDisplayName(GetDocumentUnits());
        }

        /// <summary>
        /// Gives a format-aware label, such as "Feet and Inches" under a feet-and-inches
        /// preference, rather than just the unit's name.
        /// </summary>
        public static string GetDisplayUnitDisplayName()
        {
            return GetCurrentLinearUnitContext().DisplayLabel;
        }

        /// <summary>
        /// Any unit not listed falls back to its enum name.
        /// </summary>
        public static string GetDocumentUnitDisplayName(Autodesk.Navisworks.Api.Units units)
        {
            switch (units)
            {
                case Autodesk.Navisworks.Api.Units.Kilometers:
                    return "Kilometers";
                case Autodesk.Navisworks.Api.Units.Meters:
                    return "Meters";
                case Autodesk.Navisworks.Api.Units.Centimeters:
                    return "Centimeters";
                case Autodesk.Navisworks.Api.Units.Millimeters:
                    return "Millimeters";
                case Autodesk.Navisworks.Api.Units.Micrometers:
                    return "Micrometers";
                case Autodesk.Navisworks.Api.Units.Miles:
                    return "Miles";
                case Autodesk.Navisworks.Api.Units.Yards:
                    return "Yards";
                case Autodesk.Navisworks.Api.Units.Feet:
                    return "Feet";
                case Autodesk.Navisworks.Api.Units.Inches:
                    return "Inches";
                case Autodesk.Navisworks.Api.Units.Mils:
                    return "Mils";
                case Autodesk.Navisworks.Api.Units.Microinches:
                    return "MicroInches";
                default:
                    return units.ToString();
            }
        }

        public static string GetDisplayUnitLabel(
            Autodesk.Navisworks.Api.Units units,
            Interop.LcOaUnitLinearDisplayFormat format)
        {
            // The composite imperial formats name the format and ignore the units argument, and
            // Engineering shares the "Feet and Inches" label. Any other format, such as
            // DecimalUnits, shows the plain unit name.
            switch (format)
            {
                case Interop.LcOaUnitLinearDisplayFormat.FeetAndInches:
                    return "Feet and Inches";
                case Interop.LcOaUnitLinearDisplayFormat.FeetAndInchesFractions:
                    return "Feet and Inches Fractions";
                case Interop.LcOaUnitLinearDisplayFormat.InchesFractions:
                    return "Inches Fractions";
                case Interop.LcOaUnitLinearDisplayFormat.YardsFeetInchesFractions:
                    return "Yards, Feet, Inches Fractions";
                case Interop.LcOaUnitLinearDisplayFormat.MilesYardsFeetInchesFractions:
                    return "Miles, Yards, Feet, Inches Fractions";
                case Interop.LcOaUnitLinearDisplayFormat.Engineering:
                    return "Feet and Inches";
                default:
                    return GetDocumentUnitDisplayName(units);
            }
        }

        /// <summary>
        /// Gets the linear unit to millimeter conversion factor based on the current document.
        /// </summary>
        /// <returns>Conversion factor (multiply linear values by this to get millimeters).</returns>
        public static double GetLinearToMillimeterFactor()
        {
            return GetLinearToMillimeterFactor(GetDocumentUnits());
        }

        /// <summary>
        /// Gets the linear unit to millimeter conversion factor for a specific unit.
        /// </summary>
        /// <param name="units">The Navisworks unit.</param>
        /// <returns>Conversion factor (multiply by this to get millimeters).</returns>
        public static double GetLinearToMillimeterFactor(Autodesk.Navisworks.Api.Units units)
        {
            // The factors use exact definitions: inch 25.4 mm, foot 304.8, yard 914.4, mile
            // 1,609,344. A mil is a thousandth of an inch (0.0254 mm) and a microinch a millionth
            // (0.0000254 mm).
            switch (units)
            {
                case Autodesk.Navisworks.Api.Units.Kilometers:
                    return 1000.0 * 1000.0;
                case Autodesk.Navisworks.Api.Units.Meters:
                    return 1000.0;
                case Autodesk.Navisworks.Api.Units.Centimeters:
                    return 10.0;
                case Autodesk.Navisworks.Api.Units.Millimeters:
                    return 1.0;
                case Autodesk.Navisworks.Api.Units.Micrometers:
                    return 0.001;
                case Autodesk.Navisworks.Api.Units.Miles:
                    return 1609.344 * 1000.0;
                case Autodesk.Navisworks.Api.Units.Yards:
                    return 0.9144 * 1000.0;
                case Autodesk.Navisworks.Api.Units.Feet:
                    return 0.3048 * 1000.0;
                case Autodesk.Navisworks.Api.Units.Inches:
                    return 0.0254 * 1000.0;
                case Autodesk.Navisworks.Api.Units.Mils:
                    return 0.0254 * 0.001 * 1000.0;
                case Autodesk.Navisworks.Api.Units.Microinches:
                    return 0.0254 * 0.000001 * 1000.0;
                default:
                    return 1.0; // Default to millimeters
            }
        }

        /// <summary>
        /// Gets the linear unit to millimeter conversion factor from a unit name.
        /// This is a convenience method for converting unit names to factors.
        /// </summary>
        /// <param name="unitName">The name of the unit (e.g., "Meters", "Millimeters", "Feet", "Inches").</param>
        /// <returns>Conversion factor (multiply by this to get millimeters), or 1.0 if unit is unknown.</returns>
        public static double GetLinearToMillimeterFactor(string unitName)
        {
            if (!TryGetLinearToMillimeterFactor(unitName, out var factor))
            {
                return 1.0; // Default to millimeters when the unit is unknown.
            }

            return factor;
        }

        /// <summary>
        /// Accepts singular and plural forms, British spellings and composite display-format names.
        /// A composite name maps to the first unit it names, so "Miles, Yards, Feet, Inches
        /// Fractions" gives the mile factor. With no match, factor is still set to 1.0 and false is
        /// returned. Null or blank names never match.
        /// </summary>
        public static bool TryGetLinearToMillimeterFactor(string unitName, out double factor)
        {
            switch (NormalizeUnitName(unitName))
            {
                case "kilometer":
                case "kilometers":
                case "kilometre":
                case "kilometres":
                    factor = 1000.0 * 1000.0;
                    return true;
                case "meter":
                case "meters":
                case "metre":
                case "metres":
                    factor = 1000.0;
                    return true;
                case "centimeter":
                case "centimeters":
                case "centimetre":
                case "centimetres":
                    factor = 10.0;
                    return true;
                case "millimeter":
                case "millimeters":
                case "millimetre":
                case "millimetres":
                    factor = 1.0;
                    return true;
                case "micrometer":
                case "micrometers":
                case "micrometre":
                case "micrometres":
                    factor = 0.001;
                    return true;
                case "mile":
                case "miles":
                case "milesyardsfeetinchesfractions":
                    factor = 1609.344 * 1000.0;
                    return true;
                case "yard":
                case "yards":
                case "yardsfeetinchesfractions":
                    factor = 0.9144 * 1000.0;
                    return true;
                case "foot":
                case "feet":
                case "feetandinches":
                case "feetandinchesfractions":
                    factor = 0.3048 * 1000.0;
                    return true;
                case "inch":
                case "inches":
                case "inchesfractions":
                    factor = 0.0254 * 1000.0;
                    return true;
                case "mil":
                case "mils":
                    factor = 0.0254 * 0.001 * 1000.0;
                    return true;
                case "microinch":
                case "microinches":
                    factor = 0.0254 * 0.000001 * 1000.0;
                    return true;
                default:
                    factor = 1.0;
                    return false;
            }
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture. "Feet and Inches"
        /// becomes "feetandinches" and "Kilo-Metres" becomes "kilometres". Null or whitespace-only
        /// input matches no case in the switch.
        /// </summary>
        private static string NormalizeUnitName(string unitName)
        {
            if (string.IsNullOrWhiteSpace(unitName))
            {
                return string.Empty;
            }

            var normalized = new StringBuilder(unitName.Length);
            foreach (var character in unitName)
            {
                if (char.IsLetterOrDigit(character))
                {
                    normalized.Append(char.ToLowerInvariant(character));
                }
            }

            return normalized.ToString();
        }
    }
}

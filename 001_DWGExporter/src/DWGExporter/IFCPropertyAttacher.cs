/*
 * Turns property values into typed IFC values and attaches them to an IFC object as one property
 * set. AttachProperties walks a category-to-property dictionary, builds each name through
 * BuildReadablePropertyPath and HumanizePropertyLabel, and types each string through
 * CreateNominalValue. CreateTextValue is the shared fallback for text. Names are made unique
 * within the set before the set is linked to the object by a properties relation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Xbim.Ifc;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PropertyResource;

namespace DWGExporter
{
    public static class IFCPropertyAttacher
    {
        /// <summary>
        /// A null record becomes an empty text label rather than an error.
        /// </summary>
        internal static IfcValue CreateNominalValue(NavisPropertyValueRecord valueRecord)
        {
            if (valueRecord == null)
                return CreateTextValue(string.Empty);

            switch (valueRecord.Kind)
            {
                case NavisPropertyValueKind.Boolean:
                    return new IfcBoolean(valueRecord.BooleanValue);
                case NavisPropertyValueKind.Integer:
                    return new IfcInteger(valueRecord.IntegerValue);
                case NavisPropertyValueKind.Real:
                    return new IfcReal(valueRecord.NumericValue);
                case NavisPropertyValueKind.Length:
                    return new IfcLengthMeasure(valueRecord.NumericValue);
                case NavisPropertyValueKind.Area:
                    return new IfcAreaMeasure(valueRecord.NumericValue);
                case NavisPropertyValueKind.Volume:
                    return new IfcVolumeMeasure(valueRecord.NumericValue);
                case NavisPropertyValueKind.DateTime:
                    // A default DateTime is written as empty text; any other date is written in
                    // round-trip "O" form with the invariant culture.
                    string dateText = valueRecord.DateTimeValue != default(DateTime)
                        ? valueRecord.DateTimeValue.ToString("O", CultureInfo.InvariantCulture)
                        : string.Empty;
                    return CreateTextValue(dateText);
                default:
                    return CreateTextValue(valueRecord.DisplayValue);
            }
        }

        internal static IfcValue CreateNominalValue(string rawValue)
        {
            string trimmed = rawValue?.Trim() ?? string.Empty;

            // Booleans are tried first, so "1" and "0" become IfcBoolean, not IfcInteger.
            if (TryParseBoolean(trimmed, out bool boolValue))
                return new IfcBoolean(boolValue);

            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue))
                return new IfcInteger(intValue);

            // AllowThousands lets "1,234" and "1,234.5" parse here as 1234 and 1234.5, although
            // the integer parse above rejected "1,234".
            if (double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double realValue))
                return new IfcReal(realValue);

            // The fallback keeps the untrimmed original text; only the parse attempts use the
            // trimmed copy.
            return CreateTextValue(rawValue ?? string.Empty);
        }

        internal static string BuildSourcePropertySetName(string sourceKey)
        {
            // The key match ignores case; every other key, null included, gets the default set
            // name.
            if (string.Equals(sourceKey, "C8Context", StringComparison.OrdinalIgnoreCase))
                return "TELMEREN Context";
            return "DaldeLin Properties";
        }

        internal static string BuildReadablePropertyPath(string categoryName, string propertyName)
        {
            string property = HumanizePropertyLabel(propertyName);
            string category = HumanizePropertyLabel(categoryName);

            if (string.IsNullOrWhiteSpace(property))
                return category;

            // A category of "Context" is treated like no category, so only the property label is
            // returned.
            if (string.IsNullOrWhiteSpace(category) || string.Equals(category, "Context", StringComparison.OrdinalIgnoreCase))
                return property;

            // This stops the category being repeated. For example, category "Geometry" and
            // property "GeometryLength" humanize to "Geometry" and "Geometry Length", and the
            // result is "Geometry Length" rather than "Geometry Geometry Length".
            if (string.Equals(property, category, StringComparison.OrdinalIgnoreCase)
                || property.StartsWith(category + " ", StringComparison.OrdinalIgnoreCase))
                return property;

            return category + " " + property;
        }

        internal static string HumanizePropertyLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string trimmed = value.Trim();
            var builder = new StringBuilder(trimmed.Length + 8);
            char previous = '\0';

            foreach (char current in trimmed)
            {
                bool lastIsSpace = builder.Length == 0 || builder[builder.Length - 1] == ' ';

                // Dots, underscores, hyphens and whitespace all collapse into one space, and runs
                // of them give only one.
                if (current == '.' || current == '_' || current == '-' || char.IsWhiteSpace(current))
                {
                    if (!lastIsSpace)
                        builder.Append(' ');
                    previous = current;
                    continue;
                }

                // A space goes before an uppercase letter that follows a lowercase letter or a
                // digit, and before a digit that follows a letter. Runs of capitals such as "ID"
                // stay together. For example, "Item.ElementId" becomes "Item Element Id".
                bool wordBoundary =
                    (char.IsUpper(current) && (char.IsLower(previous) || char.IsDigit(previous)))
                    || (char.IsDigit(current) && char.IsLetter(previous));

                if (!lastIsSpace && wordBoundary)
                    builder.Append(' ');

                builder.Append(current);
                previous = current;
            }

            // Trim drops the space left by a trailing separator.
            return builder.ToString().Trim();
        }

        // Generalne atribuowanie property w IFC.
        public static void AttachProperties(
            IfcStore model,
            IfcObjectDefinition targetObject,
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> navisProps)
        {
            if (navisProps == null || navisProps.Count == 0)
                return;
            var psetName = "DaldeLin Properties";

            var rawPset = model.Instances.New<Xbim.Ifc4.Kernel.IfcPropertySet>();
            rawPset.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
            rawPset.Name = new Xbim.Ifc4.MeasureResource.IfcLabel(psetName);

            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvCat in navisProps)
            {
                string categoryName = kvCat.Key;
                var innerDict = kvCat.Value;
                // A category is skipped only when all its values are blank. In a kept category,
                // blank values are still added as empty text.
                if (!innerDict.Values.Any(v => !string.IsNullOrWhiteSpace(v)))
                    continue;

                foreach (var kvInner in innerDict)
                {
                    string basePropName = BuildReadablePropertyPath(categoryName, kvInner.Key);
                    if (string.IsNullOrWhiteSpace(basePropName))
                        continue;

                    string propName = basePropName;
                    int suffix = 2;
                    // Names are unique across all categories, ignoring case. A second "Height"
                    // becomes "Height (2)" and a third "Height (3)".
                    while (!usedNames.Add(propName))
                    {
                        propName = basePropName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
                        suffix++;
                    }

                    var singleValue = model.Instances.New<Xbim.Ifc4.PropertyResource.IfcPropertySingleValue>();
                    singleValue.Name = new Xbim.Ifc4.MeasureResource.IfcIdentifier(propName);
                    singleValue.NominalValue = CreateNominalValue(kvInner.Value);

                    rawPset.HasProperties.Add(singleValue);
                }
            }

            // The relation is created only if at least one property was added.
            if (rawPset.HasProperties.Count > 0)
            {
                var rel = model.Instances.New<Xbim.Ifc4.Kernel.IfcRelDefinesByProperties>();
                // A fresh GUID is put into the compressed base64 form that IFC uses for GlobalId.
                rel.GlobalId = Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
                rel.RelatingPropertyDefinition = rawPset;
                rel.RelatedObjects.Add(targetObject);
            }
        }

        private static IfcValue CreateTextValue(string value)
        {
            string text = value ?? string.Empty;
            // Text with line breaks or tabs, or longer than 255 characters, becomes IfcText.
            // Anything else becomes IfcLabel.
            if (text.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0 || text.Length > 255)
                return new IfcText(text);
            return new IfcLabel(text);
        }

        private static bool TryParseBoolean(string value, out bool result)
        {
            if (bool.TryParse(value, out result))
                return true;

            // These words are matched ignoring case and extend bool.TryParse, which accepts only
            // "true" and "false".
            if (string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                return true;
            }

            if (string.Equals(value, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "n", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
            {
                result = false;
                return true;
            }

            result = false;
            return false;
        }
    }
}

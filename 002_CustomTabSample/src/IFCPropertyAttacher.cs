/*
 * Turns a category → property → value dictionary into one IFC property set attached to a target
 * object. FlattenProperties first builds unique readable names: HumanizePropertyLabel splits each
 * category and property name into words, and BuildReadablePropertyPath joins the two without
 * repeating words. AttachProperties then types each value as an integer, a real or text, wraps it
 * in a single-value property, and links the whole set to the target through one new relation.
 * Nothing is created when the target is null or no properties survive flattening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.UtilityResource;

namespace CustomTabSample
{
    public static class IFCPropertyAttacher
    {
        /// <summary>
        /// Every property set created by AttachProperties gets this same name.
        /// </summary>
        internal const string CombinedPropertySetName = "TELMEREN Data Properties";

        /// <summary>
        /// Vezme navisProps (Category->PropName->Value), a namapuje ich do IfcPropertySet,
        /// ktorú pripojí (IfcRelDefinesByProperties) k "targetObject".
        /// </summary>
        public static void AttachProperties(
            Xbim.Ifc.IfcStore model,
            IfcObjectDefinition targetObject,
            Dictionary<string, Dictionary<string, string>> navisProps
        )
        {
            // Both early returns leave the model untouched, so no empty property set or orphan
            // relation is ever created.
            if (targetObject == null)
                return;

            var flattenedProps = FlattenProperties(navisProps);
            if (flattenedProps.Count == 0)
                return;

            // 1) Vytvoríme IfcPropertySet
            var psetDef = model.Instances.New<IfcPropertySet>();
            // model.Instances.New adds entities to the store, which xBIM permits only inside an
            // open transaction on the model. Each call makes a fresh compressed GUID, so calling
            // this twice for one target attaches two separate sets.
            psetDef.GlobalId = IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
            psetDef.Name = new IfcLabel(CombinedPropertySetName);

            foreach (var kvp in flattenedProps)
            {
                var propName = kvp.Key;
                var propValue = kvp.Value ?? string.Empty;

                IfcValue ifcVal;
                // Integer parsing is tried first, so "42" becomes IfcInteger. "3.5" and "1e3"
                // become IfcReal, the latter as 1000, because Float allows exponents. "1,5" and ""
                // become IfcText, because the invariant culture uses '.' and thousands separators
                // are not allowed.
                if (int.TryParse(propValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
                {
                    ifcVal = new IfcInteger(intValue);
                }
                else if (double.TryParse(
                             propValue,
                             NumberStyles.Float | NumberStyles.AllowDecimalPoint,
                             CultureInfo.InvariantCulture,
                             out var doubleValue))
                {
                    ifcVal = new IfcReal(doubleValue);
                }
                else
                {
                    ifcVal = new IfcText(propValue);
                }

                var singleVal = model.Instances.New<IfcPropertySingleValue>();
                singleVal.Name = new IfcIdentifier(propName);
                singleVal.NominalValue = ifcVal;

                psetDef.HasProperties.Add(singleVal);
            }

            // 2) IfcRelDefinesByProperties
            var rel = model.Instances.New<IfcRelDefinesByProperties>();
            rel.GlobalId = IfcGloballyUniqueId.ConvertToBase64(Guid.NewGuid());
            rel.RelatingPropertyDefinition = psetDef;
            // Each call creates one relation that names only this target as its related object.
            rel.RelatedObjects.Add(targetObject);
        }

        /// <summary>
        /// The output keeps dictionary enumeration order, and every name in it is unique when
        /// compared case-insensitively. A null value becomes an empty string rather than being
        /// dropped.
        /// </summary>
        internal static List<KeyValuePair<string, string>> FlattenProperties(
            Dictionary<string, Dictionary<string, string>> navisProps
        )
        {
            var flattened = new List<KeyValuePair<string, string>>();
            if (navisProps == null || navisProps.Count == 0)
                return flattened;

            // Names collide regardless of case, so "Item Name" and "item name" count as the same
            // name.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var category in navisProps)
            {
                if (category.Value == null || category.Value.Count == 0)
                    continue;

                // Ak sú všetky hodnoty v kategórii prázdne / null, preskočí sa
                var hasAnyValue = category.Value.Values.Any(value => !string.IsNullOrWhiteSpace(value));
                // A category is skipped only when all its values are blank. In a category with at
                // least one value, its blank entries are still emitted.
                if (!hasAnyValue)
                    continue;

                foreach (var property in category.Value)
                {
                    var readableName = BuildReadablePropertyPath(category.Key, property.Key);
                    if (string.IsNullOrWhiteSpace(readableName))
                        continue;

                    var uniqueName = readableName;
                    int suffix = 2;
                    // Suffixes count up until a name is free. For example, three paths that all
                    // read "Item Name" yield "Item Name", "Item Name (2)" and "Item Name (3)".
                    while (!usedNames.Add(uniqueName))
                    {
                        uniqueName = readableName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
                        suffix++;
                    }

                    flattened.Add(new KeyValuePair<string, string>(uniqueName, property.Value ?? string.Empty));
                }
            }

            return flattened;
        }

        /// <summary>
        /// The category label is dropped when it would only repeat itself. Category "Item" with
        /// property "Name" gives "Item Name", while property "ItemName" humanizes to "Item Name",
        /// already starts with "Item ", and is returned as is. A blank property returns just the
        /// category label.
        /// </summary>
        private static string BuildReadablePropertyPath(string categoryName, string propertyName)
        {
            var propertyLabel = HumanizePropertyLabel(propertyName);
            var categoryLabel = HumanizePropertyLabel(categoryName);

            if (string.IsNullOrWhiteSpace(propertyLabel))
                return categoryLabel;

            if (string.IsNullOrWhiteSpace(categoryLabel))
                return propertyLabel;

            if (string.Equals(propertyLabel, categoryLabel, StringComparison.OrdinalIgnoreCase))
                return propertyLabel;

            if (propertyLabel.StartsWith(categoryLabel + " ", StringComparison.OrdinalIgnoreCase))
                return propertyLabel;

            return categoryLabel + " " + propertyLabel;
        }

        /// <summary>
        /// The result is always a trimmed string, and it is empty for null or blank input.
        /// </summary>
        private static string HumanizePropertyLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            var sb = new StringBuilder(trimmed.Length + 8);
            char previous = '\0';

            foreach (char current in trimmed)
            {
                // The separators '.', '_', '-' and whitespace each collapse to a single space,
                // never a leading one. For example, "element.ID_value" gives "element ID value".
                if (current == '.' || current == '_' || current == '-' || char.IsWhiteSpace(current))
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                        sb.Append(' ');

                    previous = current;
                    continue;
                }

                if (sb.Length > 0 && sb[sb.Length - 1] != ' ')
                {
                    // A space is inserted before an uppercase letter that follows a lowercase
                    // letter or digit, and before a digit that follows a letter. So "ItemName"
                    // gives "Item Name" and "Width3D" gives "Width 3 D", while runs of capitals
                    // such as "IFCGuid" stay joined.
                    bool wordBoundary =
                        (char.IsUpper(current) && (char.IsLower(previous) || char.IsDigit(previous))) ||
                        (char.IsDigit(current) && char.IsLetter(previous));

                    if (wordBoundary)
                        sb.Append(' ');
                }

                sb.Append(current);
                previous = current;
            }

            return sb.ToString().Trim();
        }
    }
}

/*
 * Reads Navisworks properties of model items into nested dictionaries keyed by category and then
 * property name, and also provides a helper that parents WPF windows to the host window.
 * CollectPropertiesForSelection picks the leaf geometry items of a selection and keys each one by
 * its slash-joined display path. It then calls CollectAllPropertiesDict, which flattens the typed
 * records that CollectAllPropertiesDetailed builds. The detailed pass walks the item and then each
 * ancestor, converts every VariantData through CreateValueRecord, and merges same-named entries
 * through AddUniqueProperty, so an item's own values are seen before inherited ones. Every map
 * created here compares keys without regard to case.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using DWGExporter;
using g4;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.IO;
using Xbim.IO.Memory;
using Xbim.Ifc4.MeasureResource;
using static DWGExporter.NavisToIFCExporter;
using Application = Autodesk.Navisworks.Api.Application;
using Point3D = Autodesk.Navisworks.Api.Point3D;
using Exception = System.Exception;
using Object = System.Object;
using System.Globalization;
using System.Windows.Interop;
using System.Reflection;
#nullable enable
namespace DWGExporter
{
    [SuppressMessage("Usage", "WPF0013:Code analyzers detected deprecated API usage.", Justification = "Handled in auto gen")]

    public class NavisPropertiesDumper
    {
        /// <summary>
        /// Categories with the same display name are merged into one map, whether they come from
        /// the item or from different ancestors. Because the item's own categories are yielded
        /// first, its values occupy the plain property names, and differing inherited values land
        /// under suffixed names such as "Name (2)".
        /// </summary>
        internal Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> CollectAllPropertiesDetailed(ModelItem item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            var result = new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);

            foreach (PropertyCategory cat in GetMergedCategories(item))
            {
                string rawCatName = cat.DisplayName;
                // Reuses the map already built for a category of the same name, so an ancestor's
                // category adds to the item's entries instead of replacing them.
                Dictionary<string, NavisPropertyValueRecord> propMap = result.TryGetValue(rawCatName, out var existing)
                    ? existing
                    : new Dictionary<string, NavisPropertyValueRecord>(StringComparer.OrdinalIgnoreCase);

                foreach (DataProperty prop in cat.Properties)
                {
                    if (prop == null)
                        continue;

                    // Names are trimmed, so " Name" and "Name" meet in AddUniqueProperty. Every
                    // blank name shares the one placeholder, so several blank-named properties
                    // collapse or get suffixes.
                    string rawPropName = string.IsNullOrWhiteSpace(prop.DisplayName)
                        ? "Unnamed Property"
                        : prop.DisplayName.Trim();

                    NavisPropertyValueRecord record = CreateValueRecord(prop.Value);


                    // In the Publish category, the Published By value is replaced by a fixed text
                    // record, whatever the model holds.
                    if (rawCatName.Equals("Publish", StringComparison.OrdinalIgnoreCase) &&
                        rawPropName.Equals("Published By", StringComparison.OrdinalIgnoreCase))
                    {
                        record = NavisPropertyValueRecord.FromText("DaldeLin");
                    }

                    AddUniqueProperty(propMap, rawPropName, record);
                }

                // Needed for a newly created map. For a reused map it stores the same instance
                // again.
                result[rawCatName] = propMap;
            }

            return result;
        }

        /// <summary>
        /// Keeps only each record's DisplayValue, so the value kind is dropped. A boolean and a
        /// text value that display the same are indistinguishable in the result.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> CollectAllPropertiesDict(ModelItem item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));

            var outcome = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var catKvp in CollectAllPropertiesDetailed(item))
            {
                var inner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var propKvp in catKvp.Value)
                {
                    inner[propKvp.Key] = propKvp.Value.DisplayValue;
                }
                outcome[catKvp.Key] = inner;
            }

            return outcome;
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> CollectPropertiesForSelection(ModelItemCollection selection)
        {
            if (selection == null)
                throw new ArgumentNullException(nameof(selection));

            // Keeps leaf geometry only: items that have geometry while none of their children do.
            // Distinct removes repeats when the selection holds both a parent and one of its
            // descendants, since both expand to the same leaves.
            var renderableItems = selection
                .SelectMany(mi => mi.DescendantsAndSelf)
                .Where(mi => mi.FindFirstGeometry() != null)
                .Where(mi => !mi.Children.Any(c => c.FindFirstGeometry() != null))
                .Distinct();


            var allProperties = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);

            foreach (ModelItem item in renderableItems)
            {
                // Items with identical display-name paths get " (2)", " (3)", ... so none
                // overwrites another.
                var fullPath = GetFullItemPath(item);
                var key = fullPath;
                for (int n = 2; allProperties.ContainsKey(key); n++)
                    key = fullPath + " (" + n + ")";
                allProperties[key] = CollectAllPropertiesDict(item);
            }

            return allProperties;
        }

        /// <summary>
        /// Builds the path root first, for example "Model/Level 1/Wall". A "/" inside a display
        /// name is not escaped, so a reader that splits on "/" treats it as a segment break.
        /// </summary>
        string GetFullItemPath(ModelItem item)
        {
            var names = new List<string>();

            for (ModelItem current = item; current != null; current = current.Parent)
                names.Add(current.DisplayName);

            names.Reverse();

            return string.Join("/", names);
        }



        /// <summary>
        /// Yields lazily, starting with the item's categories and then each parent's up to the
        /// root. Null category collections and null categories are skipped, so one category name
        /// can be yielded several times.
        /// </summary>
        static IEnumerable<PropertyCategory> GetMergedCategories(ModelItem item)
        {
            for (ModelItem cur = item; cur != null; cur = cur.Parent)
            {
                if (cur.PropertyCategories == null)
                    continue;

                foreach (PropertyCategory cat in cur.PropertyCategories)
                {
                    if (cat != null)
                        yield return cat;
                }
            }
        }

        /// <summary>
        /// Resolves a name clash. An empty value yields to a non-empty one, and a non-empty value
        /// is kept over an empty one. An equivalent value is dropped, and any other value goes to
        /// the first free suffix. Trace: {"Name":"Wall"} plus "Door" stores "Name (2)"; a later
        /// "Door" matches "Name (2)" and is dropped.
        /// </summary>
        static void AddUniqueProperty(
            Dictionary<string, NavisPropertyValueRecord> propertyMap,
            string baseName,
            NavisPropertyValueRecord record)
        {
            if (!propertyMap.TryGetValue(baseName, out NavisPropertyValueRecord? existing))
            {
                propertyMap[baseName] = record;
                return;
            }

            bool existingMeaningful = HasMeaningfulDisplayValue(existing);
            bool incomingMeaningful = HasMeaningfulDisplayValue(record);

            if (!existingMeaningful && incomingMeaningful)
            {
                propertyMap[baseName] = record;
                return;
            }

            if (existingMeaningful && !incomingMeaningful)
            {
                return;
            }

            // Reached when both values are meaningful or both are empty. Two empty values of the
            // same Kind count as equivalent and are dropped.
            if (AreEquivalent(existing, record))
                return;

            int suffix = 2;
            string candidate = baseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            // Scans the existing suffixes in order, so a value already stored under any "(n)" is
            // not added again.
            while (propertyMap.TryGetValue(candidate, out existing))
            {
                if (AreEquivalent(existing, record))
                    return;

                suffix++;
                candidate = baseName + " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")";
            }

            propertyMap[candidate] = record;
        }

        /// <summary>
        /// Values match only when they share a Kind and their display text is equal ignoring case;
        /// a null display value counts as empty. A null record never matches anything, not even
        /// another null.
        /// </summary>
        static bool AreEquivalent(NavisPropertyValueRecord? left, NavisPropertyValueRecord? right)
        {
            if (left == null || right == null)
                return false;

            if (left.Kind != right.Kind)
                return false;

            return string.Equals(
                left.DisplayValue ?? string.Empty,
                right.DisplayValue ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }

        static bool HasMeaningfulDisplayValue(NavisPropertyValueRecord? record)
        {
            return !string.IsNullOrWhiteSpace(record?.DisplayValue);
        }

        /// <summary>
        /// Tests the value types in a fixed order and returns at the first match. Types that match
        /// no test, and conversions that throw, fall through to the text fallback below. None or
        /// null input becomes an empty text record.
        /// </summary>
        static NavisPropertyValueRecord CreateValueRecord(VariantData v)
        {
            if (v == null || v.IsNone)
                return NavisPropertyValueRecord.FromText(string.Empty);

            try
            {
                if (v.IsBoolean)
                    return NavisPropertyValueRecord.FromBoolean(v.ToBoolean());

                if (v.IsInt32)
                    return NavisPropertyValueRecord.FromInteger(v.ToInt32());

                if (v.IsDouble)
                    return NavisPropertyValueRecord.FromReal(v.ToDouble());

                if (v.IsDoubleLength)
                    return NavisPropertyValueRecord.FromLength(v.ToDoubleLength());

                if (v.IsDoubleArea)
                    return NavisPropertyValueRecord.FromArea(v.ToDoubleArea());

                if (v.IsDoubleVolume)
                    return NavisPropertyValueRecord.FromVolume(v.ToDoubleVolume());

                // Angles are stored as plain reals, so they share a Kind with ordinary doubles in
                // AreEquivalent.
                if (v.IsDoubleAngle)
                    return NavisPropertyValueRecord.FromReal(v.ToDoubleAngle());

                if (v.IsDateTime)
                    return NavisPropertyValueRecord.FromDateTime(v.ToDateTime());

                if (v.IsDisplayString)
                    return NavisPropertyValueRecord.FromText(v.ToDisplayString());

                if (v.IsIdentifierString)
                    return NavisPropertyValueRecord.FromText(v.ToIdentifierString());

                if (v.IsNamedConstant)
                    return NavisPropertyValueRecord.FromText(v.ToNamedConstant().DisplayName);

                // Invariant culture keeps "." as the decimal mark, for example "1.5, 2".
                if (v.IsPoint2D)
                {
                    Point2D p = v.ToPoint2D();
                    return NavisPropertyValueRecord.FromText(
                        string.Format(CultureInfo.InvariantCulture, "{0}, {1}", p.X, p.Y));
                }

                if (v.IsPoint3D)
                {
                    Point3D p = v.ToPoint3D();
                    return NavisPropertyValueRecord.FromText(
                        string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", p.X, p.Y, p.Z));
                }
            }
            catch
            {
            }

            // Keeps the text after the first colon when that colon is neither the first nor the
            // last character. Example: "abc:def" gives "def", while ":x" and "x:" are kept whole
            // after trimming.
            string fallback = v.ToString() ?? string.Empty;
            int colonIdx = fallback.IndexOf(':');
            if (colonIdx > 0 && colonIdx < fallback.Length - 1)
            {
                return NavisPropertyValueRecord.FromText(fallback.Substring(colonIdx + 1).Trim());
            }

            return NavisPropertyValueRecord.FromText(fallback.Trim());

        }
    }

    /// <summary>
    /// Makes a WPF window an owned window of the host application's main window, so it stays with
    /// that window and leaves the taskbar. Any failure leaves the window unchanged.
    /// </summary>
    internal static class NavisWindowOwnerHelper
    {
        public static void AttachToNavisWindow(System.Windows.Window? window)
        {
            if (window == null)
                return;

            try
            {
                IntPtr ownerHandle = GetNavisWindowHandle();
                if (ownerHandle == IntPtr.Zero)
                    return;

                var interop = new WindowInteropHelper(window);
                // An owner that is already set is left untouched.
                if (interop.Owner == IntPtr.Zero)
                    interop.Owner = ownerHandle;

                // Only reached once an owner handle was found, so windows without an owner keep
                // their taskbar setting.
                window.ShowInTaskbar = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the AdWindows ComponentManager first and then the process main window. It returns
        /// IntPtr.Zero when neither gives a handle, and every exception is swallowed.
        /// </summary>
        private static IntPtr GetNavisWindowHandle()
        {
            try
            {
                // Resolved by name through reflection, so no compile-time reference to that
                // assembly is needed. The result is null when the type cannot be loaded.
                Type? type = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows");
                var viaReflection =
                    type?.GetProperty("ApplicationWindow", BindingFlags.Public | BindingFlags.Static)
                        ?.GetValue(null);

                if (viaReflection is IntPtr reflectionHandle && reflectionHandle != IntPtr.Zero)
                    return reflectionHandle;

                // The property may return either a raw handle or a WPF Window, so both shapes are
                // accepted.
                if (viaReflection is System.Windows.Window wpfWindow)
                {
                    IntPtr wpfHandle = new WindowInteropHelper(wpfWindow).Handle;
                    if (wpfHandle != IntPtr.Zero)
                        return wpfHandle;
                }
            }
            catch
            {
            }

            try
            {
                // The handle is zero when the process has no visible main window.
                IntPtr fallbackHandle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (fallbackHandle != IntPtr.Zero)
                    return fallbackHandle;
            }
            catch
            {
            }

            return IntPtr.Zero;
        }
    }
}

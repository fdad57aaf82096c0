using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace CustomTabSample
{
    /// <summary>
    /// Holds a cache of ancestor categories across calls, so one instance reused over a session
    /// avoids re-reading shared parents. It is not synchronised for concurrent use.
    /// </summary>
    public class NavisPropertiesDumper
    {
        /// <summary>
        /// When the cap is reached, new ancestor categories are simply not cached, and nothing is
        /// ever evicted.
        /// </summary>
        private const int MaxCachedAncestorCategories = 10000;
        private readonly Dictionary<string, Dictionary<string, string>> _ancestorCategoryCache =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>
        /// Collect properties into a Dictionary<string, Dictionary<string, string>>.
        /// Outer key = category tab name (like “ClashDetective”, “General”, “Revit”, etc.)
        /// Inner dictionary = all property DisplayName => property Value pairs.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> CollectAllPropertiesDict(
            ModelItem item,
            Action checkpoint = null)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            // Collect the richest property tree from the item and its ancestors.
            // Several exporters add more specific categories (for example
            // ClashDetective/Clash) higher in the containment hierarchy, so a
            // category-name fallback must still be able to find them.
            var propCategoryLookup = new Dictionary<string, CategoryCandidate>(StringComparer.OrdinalIgnoreCase);

            // Walking to the root makes the cost grow with depth, and the same ancestors are
            // revisited for every leaf.
            for (ModelItem current = item; current != null; current = current.Parent)
            {
                checkpoint?.Invoke();

                bool isAncestorItem = !ReferenceEquals(current, item);
                PropertyCategoryCollection propCats = current.PropertyCategories;
                if (propCats == null) continue;

                foreach (PropertyCategory cat in propCats)
                {
                    checkpoint?.Invoke();
                    if (cat == null) continue;

                    string tabName = cat.DisplayName ?? string.Empty;
                    int propertyCount = cat.Properties?.Count ?? 0;

                    // For each tab name case-insensitively, the category with the most properties
                    // wins. On a tie the nearer item is kept, so the item's own category beats an
                    // equal-sized ancestor.
                    if (!propCategoryLookup.TryGetValue(tabName, out CategoryCandidate existing) ||
                        existing.PropertyCount < propertyCount)
                    {
                        propCategoryLookup[tabName] = new CategoryCandidate
                        {
                            Category = cat,
                            TabName = tabName,
                            PropertyCount = propertyCount,
                            CacheKey = isAncestorItem
                                ? BuildAncestorCategoryCacheKey(current, tabName)
                                : null
                        };
                    }
                }
            }

            var allPropsDict = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

            // Expand each category once, reusing cached ancestor categories.
            foreach (CategoryCandidate candidate in propCategoryLookup.Values)
            {
                checkpoint?.Invoke();

                if (!string.IsNullOrEmpty(candidate.CacheKey) &&
                    _ancestorCategoryCache.TryGetValue(candidate.CacheKey, out Dictionary<string, string> cachedProps))
                {
                    // The cached dictionary instance is shared between results, so a caller
                    // mutating it changes every later result for that ancestor.
                    allPropsDict[candidate.TabName] = cachedProps;
                    continue;
                }

                PropertyCategory cat = candidate.Category;
                string tabName = candidate.TabName;

                // Fill the dictionary for this category
                var categoryProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (DataProperty dataProp in cat.Properties)
                {
                    checkpoint?.Invoke();

                    if (dataProp == null) continue;
                    string key = dataProp.DisplayName;
                    string val = CleanValue(dataProp.Value);

                    // if the tab is "Publish" AND the property is exactly "Published By"
                    // then override the value with the fixed publisher name
                    if (tabName.Equals("Publish", StringComparison.OrdinalIgnoreCase) &&
                        key.Equals("Published By", StringComparison.OrdinalIgnoreCase))
                    {
                        // The real value of this property is always replaced in the output.
                        val = "Northwind Export";
                    }

                    // Duplicate keys within a category are overwritten silently
                    categoryProps[key] = val;
                }

                allPropsDict[tabName] = categoryProps;

                if (!string.IsNullOrEmpty(candidate.CacheKey) &&
                    _ancestorCategoryCache.Count < MaxCachedAncestorCategories)
                {
                    _ancestorCategoryCache[candidate.CacheKey] = categoryProps;
                }
            }

            return allPropsDict;
        }

        private static string BuildAncestorCategoryCacheKey(ModelItem item, string tabName)
        {
            try
            {
                // Items without an instance GUID get no key and so are re-read each time. The
                // try/catch means a GUID that cannot be read disables caching instead of failing
                // the dump.
                return item.InstanceGuid == Guid.Empty
                    ? null
                    : item.InstanceGuid.ToString("N") + "|" + tabName;
            }
            catch
            {
                return null;
            }
        }

        private sealed class CategoryCandidate
        {
            public PropertyCategory Category { get; set; }
            public string TabName { get; set; } = string.Empty;
            public int PropertyCount { get; set; }
            public string CacheKey { get; set; }
        }

        /// <summary>
        /// For a selection, returns a dictionary keyed by a path-based identifier for each leaf item,
        /// mapping to the same Dictionary<TabName, Dictionary<propKey, propValue>> structure.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> CollectPropertiesForSelection(
            ModelItemCollection selection)
        {
            if (selection == null) throw new ArgumentNullException(nameof(selection));

            // Flatten selection
            var allDescendants = selection
                .SelectMany(mi => mi.DescendantsAndSelf)
                .Where(mi => !mi.IsHidden)
                .Where(mi => mi.FindFirstGeometry() != null)
                .Where(mi => !mi.Children.Any(c => !c.IsHidden && c.FindFirstGeometry() != null))
                .Distinct();

            var resultDict = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(
                StringComparer.OrdinalIgnoreCase);

            foreach (var mi in allDescendants)
            {
                // e.g. "Model.nwd/Building.rvt/Level 1/Generic Models/Pipe"
                string fullPath = GetFullItemPath(mi);
                // Items with equal paths (e.g. sibling parts of the same name) get " (2)", " (3)", ...
                string key = fullPath;
                for (int n = 2; resultDict.ContainsKey(key); n++)
                    key = fullPath + " (" + n + ")";

                // Collect the nested dictionary for this item
                var allProps = CollectAllPropertiesDict(mi);
                // Store it under its path key
                resultDict[key] = allProps;
            }

            return resultDict;
        }

        /// <summary>
        /// Builds a path string for an item by walking up .Parent until null.
        /// Joins them in reverse order with '/'.
        /// </summary>
        private string GetFullItemPath(ModelItem item)
        {
            var parts = new List<string>();
            ModelItem current = item;
            while (current != null)
            {
                parts.Add(current.DisplayName);
                current = current.Parent;
            }
            // parts is from leaf to root, so reverse it
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Converts a VariantData into a clean string. 
        /// </summary>
        private string CleanValue(VariantData v)
        {
            if (v == null || v.IsNone)
                return "";

            try
            {
                if (v.IsBoolean) return v.ToBoolean() ? "Yes" : "No";
                if (v.IsInt32) return v.ToInt32().ToString();
                // The numbers use the current culture's ToString, so the decimal separator depends
                // on the machine. The colour parsers read them back under the same culture.
                if (v.IsDouble) return v.ToDouble().ToString();
                if (v.IsDoubleLength) return v.ToDoubleLength().ToString();
                if (v.IsDoubleArea) return v.ToDoubleArea().ToString();
                if (v.IsDoubleVolume) return v.ToDoubleVolume().ToString();
                if (v.IsDoubleAngle) return v.ToDoubleAngle().ToString();
                if (v.IsDateTime) return v.ToDateTime().ToString();
                if (v.IsDisplayString) return v.ToDisplayString();
                if (v.IsIdentifierString) return v.ToIdentifierString();

                if (v.IsNamedConstant) return v.ToNamedConstant().DisplayName;

                if (v.IsPoint2D)
                {
                    var p2 = v.ToPoint2D();
                    return $"{p2.X}, {p2.Y}";
                }
                if (v.IsPoint3D)
                {
                    var p3 = v.ToPoint3D();
                    return $"{p3.X}, {p3.Y}, {p3.Z}";
                }
            }
            catch
            {
                // fallback below
            }

            // Generic fallback: use the typed VariantData string, then take only the text after colon
            string raw = v.ToString() ?? "";
            int colonIndex = raw.IndexOf(':');
            // The colon test requires position > 0 and text after it, so a value starting with a
            // colon or ending with one is returned whole.
            if (colonIndex > 0 && colonIndex < raw.Length - 1)
            {
                // e.g. "IDENTIFIERSTRING: Staff" => "Staff"
                return raw.Substring(colonIndex + 1).Trim();
            }

            // If can't find a colon, return raw as-is
            return raw.Trim();
        }
    }
}

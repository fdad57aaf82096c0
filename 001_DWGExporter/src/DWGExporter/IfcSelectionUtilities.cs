/*
 * Works out which Navisworks model items carry geometry, and builds string identities for items
 * and their COM selection paths so they can be compared, deduplicated and scoped under a root. The
 * ModelItem helpers walk up or down the tree for names, tree paths, bounding boxes and the source
 * model. The COM helpers turn a selection or a single item into InwOaPath3 paths.
 * CreatePathContext then turns each path into an IfcPathContext holding node tokens, array tokens,
 * a path identity and a fragment signature. TryMatchRootPath and FilterPathContextsToRoot compare
 * those token lists as case-insensitive prefixes. Optional COM properties are read by reflection,
 * and failures become null or empty strings, so many lookups degrade to empty results instead of
 * throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace DWGExporter
{
    /// <summary>
    /// Stateless helpers; every member is static and keeps no data between calls.
    /// </summary>
    internal static class IfcSelectionUtilities
    {
        /// <summary>
        /// Returns true at the first hit, testing the item itself before walking its descendants.
        /// Skip(1) drops the first element of DescendantsAndSelf, which the check just above has
        /// already covered.
        /// </summary>
        public static bool HasGeometryBelow(ModelItem item)
        {
            if (item == null) return false;

            if (HasOwnedGeometry(item) || item.FindFirstGeometry() != null)
                return true;

            foreach (var descendant in item.DescendantsAndSelf.Skip(1))
            {
                if (HasOwnedGeometry(descendant) || descendant.FindFirstGeometry() != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the Geometry object's fragment and primitive counts and falls back to the
        /// HasGeometry flag when Geometry is null or reading it throws. For a null item, the
        /// property access throws, the exception is swallowed and the fallback returns false.
        /// </summary>
        public static bool HasOwnedGeometry(ModelItem item)
        {
            try
            {
                if (item.Geometry != null)
                    return item.Geometry.FragmentCount > 0 || item.Geometry.PrimitiveCount > 0;
            }
            catch { }

            return item != null && item.HasGeometry;
        }

        /// <summary>
        /// Combines the instance hash with the root-first tree path, for example
        /// "hash:12345|path:Model.nwd/Level 1/Wall". A null item is not guarded here and fails on
        /// InstanceHashCode.
        /// </summary>
        public static string GetModelItemIdentity(ModelItem item)
        {
            var path = GetFullTreePath(item);
            return string.Format(CultureInfo.InvariantCulture, "hash:{0}|path:{1}", item.InstanceHashCode, path);
        }

        /// <summary>
        /// The result does not depend on the order of the paths: the parts are deduplicated and
        /// sorted case-insensitively before being joined with "||". For two paths whose identities
        /// are "b" and "A", the result is "A||b" either way. The fallback is used when the input is
        /// null or no path yields a non-blank part.
        /// </summary>
        public static string BuildPathScopedIdentity(IEnumerable<IfcPathContext> pathContexts, string fallbackIdentity)
        {
            if (pathContexts == null)
                return fallbackIdentity ?? string.Empty;

            var pathParts = pathContexts
                .Where(path => path != null)
                .Select(BuildPathContextIdentity)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(part => part, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return pathParts.Count > 0 ? string.Join("||", pathParts) : fallbackIdentity ?? string.Empty;
        }

        /// <summary>
        /// Joins the non-blank pieces with "|". PathIdentity "node:A:1:2" with array tokens
        /// ["3","4"] and an empty fragment signature gives "node:A:1:2|arrayTokens:3,4". When every
        /// piece is blank, the identity falls back to "pathOrdinal:2" for ordinal 2, or to an empty
        /// string when the ordinal is 0 or less.
        /// </summary>
        public static string BuildPathContextIdentity(IfcPathContext path)
        {
            if (path == null)
                return string.Empty;

            var arrayTokens = path.ArrayTokens == null ? string.Empty : string.Join(",", path.ArrayTokens);
            var identityParts = new[]
            {
                path.PathIdentity,
                string.IsNullOrWhiteSpace(arrayTokens) ? string.Empty : "arrayTokens:" + arrayTokens,
                path.FragmentSignature
            };

            var identity = string.Join("|", identityParts.Where(part => !string.IsNullOrWhiteSpace(part)));
            return !string.IsNullOrWhiteSpace(identity)
                ? identity
                : path.PathOrdinal > 0
                    ? "pathOrdinal:" + path.PathOrdinal.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
        }

        public static string GetBoundingBoxSignature(ModelItem item)
        {
            if (item == null)
                return string.Empty;

            try
            {
                // The six coordinates are written in the "R" round-trip format and the invariant
                // culture, so the same box always gives the same text. Any exception while reading
                // the box yields an empty signature.
                var bbox = item.BoundingBox(true);
                return string.Join(",",
                    bbox.Min.X.ToString("R", CultureInfo.InvariantCulture),
                    bbox.Min.Y.ToString("R", CultureInfo.InvariantCulture),
                    bbox.Min.Z.ToString("R", CultureInfo.InvariantCulture),
                    bbox.Max.X.ToString("R", CultureInfo.InvariantCulture),
                    bbox.Max.Y.ToString("R", CultureInfo.InvariantCulture),
                    bbox.Max.Z.ToString("R", CultureInfo.InvariantCulture));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Climbs Parent links from the item to the root, then reverses the list so the result
        /// reads root first, e.g. "Model.nwd/Level 1/Wall". A null item gives an empty string.
        /// </summary>
        public static string GetFullTreePath(ModelItem item)
        {
            var segments = new List<string>();
            var current = item;

            while (current != null)
            {
                segments.Add(GetPreferredName(current));
                current = current.Parent;
            }

            segments.Reverse();
            return string.Join("/", segments.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Looks for a non-blank "Name" property in the "Item" category first, matching both names
        /// case-insensitively. Otherwise it uses the trimmed DisplayName, and "Item" when that is
        /// blank or the item is null.
        /// </summary>
        public static string GetPreferredName(ModelItem item)
        {
            if (item == null)
                return "Item";

            try
            {
                foreach (var category in item.PropertyCategories)
                {
                    if (!string.Equals(category.DisplayName, "Item", StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (var prop in category.Properties)
                    {
                        if (!string.Equals(prop.DisplayName, "Name", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var value = prop.Value?.ToDisplayString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(value))
                            return value.Trim();
                    }
                }
            }
            catch { }

            return string.IsNullOrWhiteSpace(item.DisplayName) ? "Item" : item.DisplayName.Trim();
        }

        /// <summary>
        /// Returns the first non-blank, trimmed Model text found on the item or its nearest
        /// ancestor. An exception on one node is ignored and the climb carries on, and an empty
        /// string means no node had a model.
        /// </summary>
        public static string GetSourceModelName(ModelItem item)
        {
            var current = item;
            while (current != null)
            {
                try
                {
                    var modelText = current.Model?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(modelText))
                        return modelText.Trim();
                }
                catch { }

                current = current.Parent;
            }

            return string.Empty;
        }

        /// <summary>
        /// Keeps each item in the subtree, the root included, that has geometry, unless it has no
        /// geometry of its own and a direct child does. For a group G with no own geometry whose
        /// child C owns geometry, G is skipped and C is added. An item that owns geometry is always
        /// kept, even when its children also have geometry.
        /// </summary>
        public static List<ModelItem> GetGeometryBearingDescendants(ModelItem rootItem)
        {
            var geometryBearing = new List<ModelItem>();

            foreach (var item in rootItem.DescendantsAndSelf)
            {
                bool ownsGeometry = HasOwnedGeometry(item);
                bool selfHasGeometry = ownsGeometry || item.FindFirstGeometry() != null;
                if (!selfHasGeometry)
                    continue;

                bool hasDirectChildOwnedGeometry = !ownsGeometry && item.Children.Any(child =>
                    HasOwnedGeometry(child) || child.FindFirstGeometry() != null);

                if (!hasDirectChildOwnedGeometry)
                    geometryBearing.Add(item);
            }

            return geometryBearing;
        }

        /// <summary>
        /// A null item gives an empty collection, which the overload below turns into an empty
        /// list.
        /// </summary>
        public static List<IfcPathContext> GetPathContexts(ModelItem item)
        {
            var selection = new ModelItemCollection();
            if (item != null)
                selection.Add(item);
            return GetPathContexts(selection);
        }

        public static List<IfcPathContext> GetPathContexts(ModelItemCollection selection)
        {
            var results = new List<IfcPathContext>();
            if (selection == null || selection.Count == 0)
                return results;

            try
            {
                // HitPaths is tried first and Paths only if that call throws. resolutionSource
                // records which of the two supplied the paths.
                dynamic comSelection = ComApiBridge.ToInwOpSelection(selection);
                IEnumerable paths;
                string resolutionSource;

                try
                {
                    paths = (IEnumerable)comSelection.HitPaths();
                    resolutionSource = "selection-hitpaths";
                }
                catch
                {
                    paths = (IEnumerable)comSelection.Paths();
                    resolutionSource = "selection-paths";
                }

                // Ordinals start at 1 and count only entries that are InwOaPath3, so skipped
                // entries leave no gaps.
                var pathOrdinal = 0;
                foreach (var rawPath in paths)
                {
                    if (!(rawPath is InwOaPath3 path))
                        continue;

                    pathOrdinal++;
                    results.Add(CreatePathContext(path, resolutionSource, pathOrdinal));
                }
            }
            catch
            {
                return results;
            }

            return results;
        }

        /// <summary>
        /// The direct path, when available, is returned alone with ordinal 1. Otherwise the
        /// one-item selection's paths are kept only if they resolve back to this same item.
        /// Duplicates are then removed by BuildPathContextIdentity, keeping the first of each
        /// group.
        /// </summary>
        public static List<IfcPathContext> GetExactPathContexts(ModelItem item)
        {
            var results = new List<IfcPathContext>();
            if (item == null)
                return results;

            try
            {
                var directPath = ComApiBridge.ToInwOaPath(item) as InwOaPath3;
                if (directPath != null)
                {
                    results.Add(CreatePathContext(directPath, "direct-model-item-path", 1));
                    return results;
                }
            }
            catch { }

            try
            {
                var oneItemSelection = new ModelItemCollection { item };
                dynamic comSelection = ComApiBridge.ToInwOpSelection(oneItemSelection);
                var pathOrdinal = 0;

                foreach (var rawPath in (IEnumerable)comSelection.Paths())
                {
                    if (!(rawPath is InwOaPath3 path))
                        continue;

                    var resolvedModelItem = ComApiBridge.ToModelItem(path);
                    // && binds tighter than ||, so a path is skipped when it resolves to null, or
                    // when it is neither the same reference as the item nor Equals it.
                    if (resolvedModelItem == null || !ReferenceEquals(resolvedModelItem, item) && !resolvedModelItem.Equals(item))
                        continue;

                    pathOrdinal++;
                    results.Add(CreatePathContext(path, "filtered-model-item-path", pathOrdinal));
                }
            }
            catch { }

            return results
                .GroupBy(path => BuildPathContextIdentity(path), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Keeps the candidates that match at least one root path; with no root paths or no
        /// candidates, the result is empty.
        /// </summary>
        public static List<IfcPathContext> FilterPathContextsToRoot(
            IReadOnlyList<IfcPathContext> rootPaths,
            List<IfcPathContext> candidatePaths)
        {
            if (rootPaths == null || rootPaths.Count == 0 || candidatePaths == null)
                return new List<IfcPathContext>();

            return candidatePaths
                .Where(candidatePath => rootPaths.Any(rootPath => TryMatchRootPath(candidatePath, rootPath, out _)))
                .ToList();
        }

        /// <summary>
        /// The checks run in a fixed order, and reason names the step that decided the result. Root
        /// nodes [A,B] against candidate nodes [A,B,C] with no root array tokens give
        /// "node-prefix-match". With root array tokens ["1"], the candidate also needs array tokens
        /// starting with "1".
        /// </summary>
        public static bool TryMatchRootPath(
            IfcPathContext candidatePath,
            IfcPathContext rootPath,
            out string reason)
        {
            reason = "path-context-missing";

            if (candidatePath == null || rootPath == null)
                return false;

            // An exact identity match counts only when the candidate identity is non-blank, so two
            // blank identities never match here.
            if (!string.IsNullOrWhiteSpace(candidatePath.PathIdentity)
                && string.Equals(candidatePath.PathIdentity, rootPath.PathIdentity, StringComparison.OrdinalIgnoreCase))
            {
                reason = "exact-path-identity";
                return true;
            }

            if (rootPath.NodeTokens.Count == 0 || candidatePath.NodeTokens.Count == 0)
            {
                reason = "node-tokens-unavailable";
                return false;
            }

            if (!StartsWithTokens(candidatePath.NodeTokens, rootPath.NodeTokens))
            {
                reason = "node-prefix-mismatch";
                return false;
            }

            // A root without array tokens matches on node tokens alone, whatever array tokens the
            // candidate has.
            if (rootPath.ArrayTokens.Count == 0)
            {
                reason = "node-prefix-match";
                return true;
            }

            if (candidatePath.ArrayTokens.Count == 0)
            {
                reason = "candidate-array-tokens-unavailable";
                return false;
            }

            if (!StartsWithTokens(candidatePath.ArrayTokens, rootPath.ArrayTokens))
            {
                reason = "array-prefix-mismatch";
                return false;
            }

            reason = "node-and-array-prefix-match";
            return true;
        }

        /// <summary>
        /// An empty prefix returns false rather than true, and the comparison ignores case.
        /// Candidate [A,b,C] starts with prefix [a,B].
        /// </summary>
        private static bool StartsWithTokens(IReadOnlyList<string> candidateTokens, IReadOnlyList<string> prefixTokens)
        {
            if (prefixTokens.Count == 0 || candidateTokens.Count < prefixTokens.Count)
                return false;

            for (int i = 0; i < prefixTokens.Count; i++)
            {
                if (!string.Equals(candidateTokens[i], prefixTokens[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reading the nodes, the array data and the fragments each fails on its own: an error in
        /// one leaves that part empty or partial and does not stop the others.
        /// </summary>
        private static IfcPathContext CreatePathContext(InwOaPath3 path, string resolutionSource, int pathOrdinal)
        {
            var nodeTokens = new List<string>();
            try
            {
                foreach (var nodeObj in path.Nodes())
                {
                    if (!(nodeObj is InwOaNode node))
                        continue;

                    // Each node token is "name:id:handle", with the name escaped so that a ":" or
                    // "|" inside it cannot be mistaken for a separator.
                    nodeTokens.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}:{1}:{2}",
                        EscapeKeyPart(node.ObjectName),
                        FormatComValue(TryGetMember(node, "nwID")),
                        FormatComValue(TryGetMember(node, "nwHandle"))));
                }
            }
            catch { }

            var arrayTokens = GetArrayTokens(TryGetMember(path, "ArrayData"));
            var fragmentSignature = BuildFragmentSignature(path, out var fragmentCount);

            return new IfcPathContext
            {
                Path = path,
                PathIdentity = BuildPathIdentity(path),
                FragmentSignature = fragmentSignature,
                FragmentCount = fragmentCount,
                PathOrdinal = pathOrdinal,
                ResolutionSource = resolutionSource ?? string.Empty,
                NodeTokens = nodeTokens,
                ArrayTokens = arrayTokens
            };
        }

        /// <summary>
        /// Node parts carry a "node:" prefix. Path-level id, handle and array data are appended
        /// only when they are non-blank, and everything is joined with "|".
        /// </summary>
        private static string BuildPathIdentity(InwOaPath3 path)
        {
            var parts = new List<string>();

            try
            {
                foreach (var nodeObj in path.Nodes())
                {
                    if (!(nodeObj is InwOaNode node))
                        continue;

                    parts.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "node:{0}:{1}:{2}",
                        EscapeKeyPart(node.ObjectName),
                        FormatComValue(TryGetMember(node, "nwID")),
                        FormatComValue(TryGetMember(node, "nwHandle"))));
                }
            }
            catch { }

            var runtimeId = FormatComValue(TryGetMember(path, "nwID"));
            var runtimeHandle = FormatComValue(TryGetMember(path, "nwHandle"));
            var arrayData = FormatComValue(TryGetMember(path, "ArrayData"));

            if (!string.IsNullOrWhiteSpace(runtimeId))
                parts.Add("pathId:" + runtimeId);
            if (!string.IsNullOrWhiteSpace(runtimeHandle))
                parts.Add("pathHandle:" + runtimeHandle);
            if (!string.IsNullOrWhiteSpace(arrayData))
                parts.Add("array:" + arrayData);

            return string.Join("|", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        private static string BuildFragmentSignature(InwOaPath3 path, out int fragmentCount)
        {
            var parts = new List<string>();
            fragmentCount = 0;

            try
            {
                // fragmentCount counts only entries that are InwOaFragment3, and it matches the
                // number of "frag:id:handle" parts in the signature.
                foreach (var fragObj in (IEnumerable)path.Fragments())
                {
                    if (!(fragObj is InwOaFragment3 frag))
                        continue;

                    fragmentCount++;
                    parts.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "frag:{0}:{1}",
                        FormatComValue(TryGetMember(frag, "nwID")),
                        FormatComValue(TryGetMember(frag, "nwHandle"))));
                }
            }
            catch { }

            return string.Join("|", parts);
        }

        /// <summary>
        /// Reads a public property by name at run time, so a property missing on some object only
        /// yields null instead of an exception.
        /// </summary>
        private static object TryGetMember(object instance, string memberName)
        {
            try
            {
                return instance.GetType().InvokeMember(
                    memberName,
                    System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    binder: null,
                    target: instance,
                    args: null,
                    culture: CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Array entries are joined with "," and blank entries are dropped, so [1, null, 2] becomes
        /// "1,2". Null input, or any conversion failure, gives an empty string.
        /// </summary>
        private static string FormatComValue(object value)
        {
            if (value == null) return string.Empty;

            try
            {
                if (value is Array array)
                {
                    var items = new List<string>();
                    foreach (var entry in array)
                        items.Add(Convert.ToString(entry, CultureInfo.InvariantCulture) ?? string.Empty);

                    return string.Join(",", items.Where(part => !string.IsNullOrWhiteSpace(part)));
                }

                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added before "|" and ":" are not
        /// doubled again. "a:b|c" becomes "a\:b\|c".
        /// </summary>
        private static string EscapeKeyPart(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("|", "\\|")
                .Replace(":", "\\:");
        }

        /// <summary>
        /// Anything that is not an array gives an empty list; otherwise each entry is turned into
        /// invariant text and blank entries are dropped.
        /// </summary>
        private static IReadOnlyList<string> GetArrayTokens(object value)
        {
            if (!(value is Array array))
                return Array.Empty<string>();

            var tokens = new List<string>();
            foreach (var entry in array)
            {
                var token = Convert.ToString(entry, CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(token))
                    tokens.Add(token);
            }

            return tokens;
        }
    }
}

/*
 * Deletes saved viewpoints, selection sets or both from the active Navisworks document, and counts
 * the saved items in either tree. Each public delete entry point goes through ExecuteCleanup,
 * which checks that a model is loaded and reads the COM state before any deletion runs. Selection
 * sets are removed through the managed document API first. If that fails, the code falls back to
 * strongly typed COM interfaces, then to late-bound member lookup by name, and finally records
 * diagnostics. Every path catches its own exceptions and adds a message to a shared error list, so
 * callers always get counts plus errors and never an exception.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;

namespace ZenteRix
{
    /// <summary>
    /// Deletes saved viewpoints and/or selection sets in the active Navisworks document.
    /// </summary>
    public static class NavisworksCleanup
    {
        /// <summary>
        /// Runs viewpoint deletion first, then set deletion, and returns both counts together with
        /// all errors collected along the way.
        /// </summary>
        public static (int deletedViews, int deletedSets, List<string> errors) DeleteAllSavedViewpointsAndSets()
        {
            return ExecuteCleanup(deleteViewpoints: true, deleteSets: true);
        }

        public static (int deletedViews, int deletedSets, List<string> errors) DeleteSavedViewpoints()
        {
            return ExecuteCleanup(deleteViewpoints: true, deleteSets: false);
        }

        public static (int deletedViews, int deletedSets, List<string> errors) DeleteAllSets()
        {
            return ExecuteCleanup(deleteViewpoints: false, deleteSets: true);
        }

        /// <summary>
        /// Returns 0 when the document, its selection sets or their root is null; otherwise counts
        /// the leaf items below the root.
        /// </summary>
        public static int CountSelectionSets(Document doc)
        {
            GroupItem root = doc?.SelectionSets?.RootItem;
            return root != null ? CountSavedChildren(root) : 0;
        }

        /// <summary>
        /// Counts saved viewpoints the same way CountSelectionSets counts sets, recursing through
        /// folders.
        /// </summary>
        public static int CountSavedViewpoints(Document doc)
        {
            GroupItem root = doc?.SavedViewpoints?.RootItem;
            return root != null ? CountSavedChildren(root) : 0;
        }

        /// <summary>
        /// Runs the requested deletions against the active document and gathers every failure
        /// message in one list. Any exception ends the run early, but counts already made are still
        /// returned.
        /// </summary>
        private static (int deletedViews, int deletedSets, List<string> errors) ExecuteCleanup(bool deleteViewpoints, bool deleteSets)
        {
            var errors = new List<string>();
            int views = 0;
            int sets = 0;

            try
            {
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // A document with no models is rejected the same way as no document, so nothing is
                // deleted from an empty scene.
                if (doc == null || doc.Models == null || doc.Models.Count == 0)
                {
                    errors.Add("No active document is open. Load a model first.");
                    return (0, 0, errors);
                }

                // The COM state is needed by both deletion paths, so it is read once here and
                // passed down.
                dynamic state = ComApiBridge.State;
                if (state == null)
                {
                    errors.Add("Navisworks COM state is unavailable.");
                    return (0, 0, errors);
                }

                // Viewpoints are deleted before sets. An exception thrown while deleting
                // viewpoints skips set deletion, but the viewpoint count is kept.
                if (deleteViewpoints)
                    views = DeleteSavedViewpointsInternal(state, errors);

                if (deleteSets)
                    sets = DeleteAllSetsInternal(state, errors);
            }
            catch (Exception ex)
            {
                errors.Add("Unexpected cleanup failure: " + ex.Message);
            }

            return (views, sets, errors);
        }

        /// <summary>
        /// Removes saved viewpoints through the COM SavedViews collection and returns how many
        /// removals succeeded.
        /// </summary>
        private static int DeleteSavedViewpointsInternal(dynamic state, List<string> errors)
        {
            int deletedViews = 0;
            try
            {
                dynamic savedViews = null;
                try
                {
                    savedViews = state.SavedViews();
                }
                catch (Exception ex)
                {
                    errors.Add("SavedViews() failed: " + ex.Message);
                }

                // When SavedViews() throws, both its own message and this one end up in the error
                // list.
                if (savedViews == null)
                {
                    errors.Add("SavedViews() not available.");
                    return 0;
                }

                // SafeCount returns 0 for a collection it cannot read, so the loop then does
                // nothing.
                int count = SafeCount(savedViews);
                // Indexes are 1-based and visited from the end, so removing an item never shifts
                // one that is still to be visited. With a count of 3 the order is 3, 2, 1.
                for (int i = count; i >= 1; i--)
                {
                    if (TryInvoke(() => savedViews.Remove(i)))
                    {
                        deletedViews++;
                        continue;
                    }

                    // If removing by index fails, the item is fetched and removed by reference
                    // instead. If both attempts fail, the item is skipped without an error
                    // message.
                    if (TryInvoke(() => savedViews.Remove(savedViews.Item(i))))
                        deletedViews++;
                }
            }
            catch (Exception ex)
            {
                errors.Add("Failed to delete saved viewpoints: " + ex.Message);
            }

            return deletedViews;
        }

        /// <summary>
        /// Tries each selection set strategy in turn and stops at the first one that reports it
        /// handled the tree. The count is shared by reference across all of them.
        /// </summary>
        private static int DeleteAllSetsInternal(dynamic state, List<string> errors)
        {
            int deletedSets = 0;

            // First try the cleaner managed API path when available in this Navisworks version.
            try
            {
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc != null && doc.SelectionSets != null && DeleteSetsUsingManagedApi(doc, errors, ref deletedSets))
                    return deletedSets;
            }
            catch (Exception ex)
            {
                errors.Add("Managed SelectionSets cleanup failed: " + ex.Message);
            }

            dynamic selectionSets;
            try
            {
                // Reached when the managed path returned false or threw. That path only returns
                // false when nothing was removed, because an item count of 0 returns true.
                selectionSets = state.SelectionSets();
            }
            catch (Exception ex)
            {
                errors.Add("SelectionSets() failed: " + ex.Message);
                return 0;
            }

            if (selectionSets == null)
            {
                errors.Add("SelectionSets() returned null.");
                return 0;
            }

            // A true result means the COM interface types were found and a container was reached,
            // not that anything was removed.
            if (DeleteSetsUsingStrongInterfaces(selectionSets, errors, ref deletedSets))
            {
                // Runs the same pass a second time, adding any further removals to the same
                // counter.
                DeleteSetsUsingStrongInterfaces(selectionSets, errors, ref deletedSets);
                return deletedSets;
            }

            if (DeleteSetsUsingDynamicTree(selectionSets, errors, ref deletedSets))
            {
                // As with the strong path, a second pass runs and its removals add to the same
                // count.
                DeleteSetsUsingDynamicTree(selectionSets, errors, ref deletedSets);
                return deletedSets;
            }

            // Last-resort diagnostics for environments where COM interop types are missing.
            CaptureDiagnostics(selectionSets, errors);
            return deletedSets;
        }

        /// <summary>
        /// Flattens the whole selection set tree, then removes each item in turn and counts every
        /// success in the caller's counter.
        /// </summary>
        private static bool DeleteSetsUsingManagedApi(Document doc, List<string> errors, ref int removed)
        {
            try
            {
                FolderItem folder = doc.SelectionSets == null ? null : doc.SelectionSets.RootItem;
                if (folder == null)
                    return false;

                var allItems = new List<SavedItem>();
                // The list is built in post-order, so a folder's contents come before the folder
                // itself.
                CollectManagedChildren(folder, allItems);

                foreach (var item in allItems)
                {
                    if (TryRemoveManaged(doc.SelectionSets, item, errors))
                        removed++;
                }

                // Returns true when something was removed or there was nothing to remove, which
                // stops the COM paths from running; when every removal failed they are tried next.
                // Per-item failures are already recorded by TryRemoveManaged.
                return removed > 0 || allItems.Count == 0;
            }
            catch (Exception ex)
            {
                errors.Add("Managed SelectionSets traversal failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Walks a managed group recursively and appends each nested child before its parent
        /// folder. Any exception is swallowed, leaving the list with whatever was collected up to
        /// that point.
        /// </summary>
        private static void CollectManagedChildren(GroupItem folder, List<SavedItem> items)
        {
            if (folder == null || items == null)
                return;

            try
            {
                var coll = folder.Children;
                if (coll == null)
                    return;

                for (int i = 0; i < coll.Count; i++)
                {
                    SavedItem item = coll[i];
                    GroupItem nested = item as GroupItem;
                    if (nested != null)
                        CollectManagedChildren(nested, items);

                    // The folder is added after its recursion, so its children are removed before
                    // it.
                    items.Add(item);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries each removal route in turn and reports success as soon as one call completes
        /// without throwing. An error naming the item is added only when every route fails.
        /// </summary>
        private static bool TryRemoveManaged(Autodesk.Navisworks.Api.DocumentParts.DocumentSelectionSets selectionSets, SavedItem item, List<string> errors)
        {
            if (selectionSets == null || item == null)
                return false;

            // Most versions remove items directly from the root collection.
            if (TryInvoke(() => selectionSets.Remove(item)))
                return true;

            // Fallback to value collection methods if needed.
            var value = selectionSets.Value;
            if (value != null)
            {
                if (TryInvoke(() => value.Remove(item)))
                    return true;

                // Stays at -1 if IndexOf throws, which skips the RemoveAt attempt.
                int idx = -1;
                try { idx = value.IndexOf(item); } catch {}
                if (idx >= 0 && TryInvoke(() => value.RemoveAt(idx)))
                    return true;
            }

            errors.Add("Failed to remove managed selection set: " + item.DisplayName);
            return false;
        }

        /// <summary>
        /// Returns false when any of the four interop types cannot be resolved, or when the object
        /// is not an InwOpSelectionSets instance, which lets the dynamic path run next.
        /// </summary>
        private static bool DeleteSetsUsingStrongInterfaces(dynamic selectionSets, List<string> errors, ref int removed)
        {
            Type opSelType = GetComType("Autodesk.Navisworks.Interop.ComApi.InwOpSelectionSets");
            Type folderType = GetComType("Autodesk.Navisworks.Interop.ComApi.InwOpSelectionSetFolder");
            Type setType = GetComType("Autodesk.Navisworks.Interop.ComApi.InwOpSelectionSet");
            Type collType = GetComType("Autodesk.Navisworks.Interop.ComApi.InwOaColl");

            if (opSelType == null || folderType == null || setType == null || collType == null)
                return false;

            if (!opSelType.IsInstanceOfType(selectionSets))
                return false;

            // Probes the known property names in order, and the first one that yields a non-null
            // value becomes the container.
            object container = GetProperty(selectionSets, "RootItem");
            if (container == null)
                container = GetProperty(selectionSets, "Root");
            if (container == null)
                container = GetProperty(selectionSets, "SelectionSetsRoot");
            if (container == null)
                container = GetProperty(selectionSets, "GUISelectionSets");
            if (container == null)
                container = GetProperty(selectionSets, "Folders");

            if (container == null)
                return false;

            // If the container has no readable children, its own items are treated as the sets.
            object children = GetChildrenFromKnown(container);
            if (children == null)
                children = container;

            DeleteStrongContainer(children, collType, errors, ref removed);
            return true;
        }

        /// <summary>
        /// Deletes a 1-based container from the last index down. Each child's own children are
        /// emptied recursively before the child itself is removed.
        /// </summary>
        private static void DeleteStrongContainer(object container, Type collectionType, List<string> errors, ref int removed)
        {
            if (container == null)
                return;

            int count = SafeCount(container);
            if (count <= 0)
                return;

            for (int i = count; i >= 1; i--)
            {
                object child = GetItem(container, i);
                object nested = GetChildrenFromKnown(child);
                if (nested != null)
                {
                    if (collectionType == null || collectionType.IsInstanceOfType(nested) || SafeCount(nested) >= 0)
                    {
                        DeleteStrongContainer(nested, collectionType, errors, ref removed);
                    }
                }

                if (TryRemove(container, i, child))
                    removed++;
            }
        }

        /// <summary>
        /// Looks for a container by trying each candidate name as a property, then as a method, and
        /// uses the first non-null result. Without a match, the selection sets object itself is
        /// used.
        /// </summary>
        private static bool DeleteSetsUsingDynamicTree(dynamic selectionSets, List<string> errors, ref int removed)
        {
            var candidates = new[] { "RootItem", "Root", "Folders", "GUISelectionSets", "SelectionSetFolders", "SelectionSetsRoot", "SelectionSetCollection", "SelectionSets" };
            object container = null;

            foreach (string name in candidates)
            {
                container = TryGet(selectionSets, name);
                if (container != null)
                    break;

                container = TryCall(selectionSets, name);
                if (container != null)
                    break;
            }

            if (container == null)
                container = selectionSets;

            object children = TryChildren(container);
            if (children == null)
                children = container;
            if (children == null)
                return false;

            DeleteDynamicContainerRecursive(children, errors, ref removed);
            return true;
        }

        /// <summary>
        /// Same descending, children-first removal as DeleteStrongContainer, but it finds children
        /// through late-bound Children access.
        /// </summary>
        private static void DeleteDynamicContainerRecursive(object container, List<string> errors, ref int removed)
        {
            if (container == null)
                return;

            int count = SafeCount(container);
            if (count <= 0)
                return;

            for (int i = count; i >= 1; i--)
            {
                object item = GetItem(container, i);
                object nested = TryChildren(item);

                if (nested != null)
                    DeleteDynamicContainerRecursive(nested, errors, ref removed);

                if (TryRemove(container, i, item))
                    removed++;
            }
        }

        /// <summary>
        /// Records the runtime type of the selection sets object and whether each candidate name
        /// resolves as a property or a method. Detecting a method means calling it with no
        /// arguments.
        /// </summary>
        private static void CaptureDiagnostics(dynamic selectionSets, List<string> errors)
        {
            try
            {
                string type = selectionSets == null ? "<null>" : selectionSets.GetType().FullName;
                errors.Add("SelectionSets diagnostics: type=" + type);

                var candidates = new[] { "RootItem", "Root", "Folders", "GUISelectionSets", "SelectionSetFolders", "SelectionSetsRoot", "Children" };
                foreach (string c in candidates)
                {
                    bool prop = TryDetectProperty(selectionSets, c);
                    bool method = TryDetectMethod(selectionSets, c);
                    errors.Add("  " + c + " property: " + prop + ", method: " + method);
                }
            }
            catch (Exception ex)
            {
                errors.Add("Diagnostic capture failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Type.GetType with a bare name only searches the calling assembly and core library. The
        /// second lookup names the interop assembly explicitly, and null is returned if neither
        /// finds the type.
        /// </summary>
        private static Type GetComType(string fullName)
        {
            Type t = null;
            try { t = Type.GetType(fullName, throwOnError: false); }
            catch { }

            if (t != null)
                return t;

            try { t = Type.GetType(fullName + ", Autodesk.Navisworks.Interop.ComApi", throwOnError: false); }
            catch { }

            return t;
        }

        #region Helpers

        /// <summary>
        /// Reads a property by name through reflection, returning null for a null object, a missing
        /// member or a getter that throws.
        /// </summary>
        private static object GetProperty(object obj, string name)
        {
            if (obj == null)
                return null;

            try
            {
                return obj.GetType().InvokeMember(name, BindingFlags.GetProperty, null, obj, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches an item through an Item method, then get_Item, then a dynamic indexer. The first
        /// non-null result, or null, is returned.
        /// </summary>
        private static object GetItem(object container, int index)
        {
            if (container == null)
                return null;

            object item = TryCall(container, "Item", index);
            if (item != null)
                return item;

            try { return container.GetType().InvokeMember("get_Item", BindingFlags.InvokeMethod, null, container, new object[] { index }); } catch { }
            try { return ((dynamic)container)[index]; } catch { }

            return null;
        }

        /// <summary>
        /// Attempts removal by index first, then by passing the item to Remove, RemoveChild and
        /// Delete in turn. It returns true on the first call that does not throw.
        /// </summary>
        private static bool TryRemove(object container, int index, object item)
        {
            if (container == null)
                return false;

            if (TryInvoke(() => InvokeMember(container, "Remove", index)))
                return true;

            if (item != null && TryInvoke(() => InvokeMember(container, "Remove", item)))
                return true;

            if (item != null && TryInvoke(() => InvokeMember(container, "RemoveChild", item)))
                return true;

            if (item != null && TryInvoke(() => InvokeMember(container, "Delete", item)))
                return true;

            return false;
        }

        /// <summary>
        /// A null argument is sent as an empty argument list, so the named member is called with no
        /// parameters.
        /// </summary>
        private static void InvokeMember(object obj, string method, object arg)
        {
            obj.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, obj, arg == null ? new object[0] : new object[] { arg });
        }

        /// <summary>
        /// Tries Children as a method first and then as a property, using dynamic binding. Null is
        /// returned when both fail.
        /// </summary>
        private static object TryChildren(dynamic obj)
        {
            if (obj == null)
                return null;

            try { return obj.Children(); } catch { }
            try { return obj.Children; } catch { }
            return null;
        }

        /// <summary>
        /// Like GetProperty, this reads a named property and turns any failure into null.
        /// </summary>
        private static object TryGet(object obj, string prop)
        {
            if (obj == null)
                return null;

            try { return obj.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, obj, null); }
            catch { return null; }
        }

        /// <summary>
        /// Calls a parameterless method by name, returning null when the call fails or the method
        /// returns nothing.
        /// </summary>
        private static object TryCall(object obj, string method)
        {
            if (obj == null)
                return null;

            try { return obj.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, obj, new object[0]); } catch { }
            return null;
        }

        /// <summary>
        /// As with InvokeMember, a null argument results in a call with no arguments.
        /// </summary>
        private static object TryCall(object obj, string method, object arg)
        {
            if (obj == null)
                return null;

            try { return obj.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, obj, arg == null ? new object[0] : new[] { arg }); } catch { }
            return null;
        }

        /// <summary>
        /// Tries Count as a dynamic property, then as a dynamic method, then as a reflected
        /// property. It falls back to 0, so an unreadable collection is treated as empty.
        /// </summary>
        private static int SafeCount(dynamic obj)
        {
            if (obj == null)
                return 0;

            try { return (int)obj.Count; } catch { }
            try { return (int)obj.Count(); } catch { }

            try
            {
                object value = obj.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, obj, null);
                if (value != null)
                    return Convert.ToInt32(value);
            }
            catch
            {
            }
            return 0;
        }

        private static bool TryDetectProperty(object obj, string name)
        {
            if (obj == null)
                return false;
            try
            {
                // InvokeMember throws when the member is missing, so a missing property is false;
                // TryDetectMethod does the same for a method.
                var _ = obj.GetType().InvokeMember(name, BindingFlags.GetProperty, null, obj, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryDetectMethod(object obj, string name)
        {
            if (obj == null)
                return false;
            try
            {
                var _ = obj.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, obj, new object[0]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reflection counterpart of TryChildren: it tries the Children method before the property
        /// and returns null if neither yields a value.
        /// </summary>
        private static object GetChildrenFromKnown(object obj)
        {
            if (obj == null)
                return null;

            object c = TryCall(obj, "Children");
            if (c != null)
                return c;

            c = TryGet(obj, "Children");
            if (c != null)
                return c;

            return null;
        }

        /// <summary>
        /// Counts only non-folder items and recurses into folders without counting them. A root
        /// holding one set and a folder with two sets gives 3. An exception stops counting and
        /// returns the partial total.
        /// </summary>
        private static int CountSavedChildren(GroupItem root)
        {
            int count = 0;
            try
            {
                if (root == null || root.Children == null)
                    return 0;

                foreach (var item in root.Children)
                {
                    var nested = item as GroupItem;
                    if (nested != null)
                        count += CountSavedChildren(nested);
                    else
                        count++;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Reports whether the action finished without throwing, discarding the exception itself.
        /// </summary>
        private static bool TryInvoke(Action action)
        {
            try { action(); return true; } catch { return false; }
        }

        #endregion
    }
}

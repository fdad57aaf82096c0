// Stand-in for the Navisworks host API: the bridge between the .NET API and the COM API, and the
// COM state object the add-ins drive late-bound (tools, saved viewpoints, selection sets).
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    /// <summary>
    /// Converts between model items and COM paths and selections. Each item has one path object,
    /// so a round trip gives back the same item.
    /// </summary>
    public static class ComApiBridge
    {
        /// <summary>The active document's COM state, or null when no document is open.</summary>
        public static ComApiState State => Application.ActiveDocument?.ComState;

        /// <summary>The item's path (an <see cref="InwOaPath3"/>).</summary>
        public static InwOaPath ToInwOaPath(ModelItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            return item.ComPath;
        }

        /// <summary>The item a path leads to; null for a path this host did not make.</summary>
        public static ModelItem ToModelItem(InwOaPath path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            return (path as ComPath)?.Item;
        }

        /// <summary>The COM selection of the given items.</summary>
        public static InwOpSelection ToInwOpSelection(ModelItemCollection items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            return new InwOpSelection(items);
        }
    }

    /// <summary>
    /// The COM state of one document. Its collections are live views of the document's saved
    /// items, so removing through them removes from the document.
    /// </summary>
    public class ComApiState
    {
        private readonly Document _document;

        internal ComApiState(Document document)
        {
            _document = document;
        }

        /// <summary>Makes the named tool current; a blank name throws.</summary>
        public void SetCurrentTool(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A tool name is required.", nameof(name));
            }

            CurrentTool = name;
        }

        /// <summary>Name of the current tool; "" until one is set.</summary>
        internal string CurrentTool { get; private set; } = string.Empty;

        /// <summary>The saved viewpoints root's children as a 1-based collection.</summary>
        public ComSavedItemCollection SavedViews()
        {
            return new ComSavedItemCollection(_document.SavedViewpoints.RootItem.Children);
        }

        /// <summary>The selection sets root's children as a 1-based collection.</summary>
        public ComSavedItemCollection SelectionSets()
        {
            return new ComSavedItemCollection(_document.SelectionSets.RootItem.Children);
        }
    }

    /// <summary>
    /// A 1-based COM view of a saved-item list. Removing an entry removes it (and its contents)
    /// from the document.
    /// </summary>
    public class ComSavedItemCollection
    {
        private readonly SavedItemCollection _items;

        internal ComSavedItemCollection(SavedItemCollection items)
        {
            _items = items;
        }

        /// <summary>Number of entries.</summary>
        public int Count => _items.Count;

        /// <summary>The entry at a 1-based index.</summary>
        public SavedItem Item(int index)
        {
            CheckIndex(index);
            return _items[index - 1];
        }

        /// <summary>Removes the entry at a 1-based index.</summary>
        public void Remove(int index)
        {
            CheckIndex(index);
            _items.RemoveAt(index - 1);
        }

        /// <summary>Removes the given entry; throws when it is not in the collection.</summary>
        public void Remove(object item)
        {
            if (!(item is SavedItem saved) || !_items.Remove(saved))
            {
                throw new ArgumentException("The item is not in the collection.", nameof(item));
            }
        }

        private void CheckIndex(int index)
        {
            if (index < 1 || index > _items.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "Index must be 1.." + _items.Count + ".");
            }
        }
    }
}

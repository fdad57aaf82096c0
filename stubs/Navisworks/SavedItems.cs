// Stand-in for the Navisworks host API: saved items (selection sets, saved viewpoints and the
// folders that hold them).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// A saved selection set or viewpoint, or a folder of them.
    /// </summary>
    public class SavedItem
    {
        internal SavedItem(string displayName)
        {
            DisplayName = displayName;
        }

        /// <summary>Name shown in the saved-items tree.</summary>
        public string DisplayName { get; }

        /// <summary>The group holding this item; null once removed, or for a root.</summary>
        internal GroupItem Parent { get; set; }
    }

    /// <summary>
    /// A saved item that holds other saved items.
    /// </summary>
    public class GroupItem : SavedItem
    {
        internal GroupItem(string displayName)
            : base(displayName)
        {
            Children = new SavedItemCollection(this);
        }

        /// <summary>The items directly in this group. Removing from it really removes.</summary>
        public SavedItemCollection Children { get; }
    }

    /// <summary>
    /// A folder of saved items; also the type of each tree's root.
    /// </summary>
    public class FolderItem : GroupItem
    {
        internal FolderItem(string displayName)
            : base(displayName)
        {
        }
    }

    /// <summary>
    /// The live, 0-based list of a group's children.
    /// </summary>
    public class SavedItemCollection : IEnumerable<SavedItem>
    {
        private readonly GroupItem _owner;
        private readonly List<SavedItem> _items = new List<SavedItem>();

        internal SavedItemCollection(GroupItem owner)
        {
            _owner = owner;
        }

        /// <summary>Number of items.</summary>
        public int Count => _items.Count;

        /// <summary>The item at a 0-based index.</summary>
        public SavedItem this[int index] => _items[index];

        /// <summary>0-based index of the item, or -1.</summary>
        public int IndexOf(SavedItem item)
        {
            return _items.IndexOf(item);
        }

        /// <summary>Removes the item (with its contents); false when it is not in this list.</summary>
        public bool Remove(SavedItem item)
        {
            int index = _items.IndexOf(item);
            if (index < 0)
            {
                return false;
            }

            RemoveAt(index);
            return true;
        }

        /// <summary>Removes the item at a 0-based index.</summary>
        public void RemoveAt(int index)
        {
            SavedItem item = _items[index];
            _items.RemoveAt(index);
            item.Parent = null;
        }

        /// <summary>Enumerates the items in order.</summary>
        public IEnumerator<SavedItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Add(SavedItem item)
        {
            if (item.Parent != null)
            {
                throw new InvalidOperationException("The saved item already belongs to a group.");
            }

            item.Parent = _owner;
            _items.Add(item);
        }
    }
}

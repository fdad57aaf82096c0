// Stand-in for the Navisworks host API: the parts of a document (current selection, selection
// sets, saved viewpoints, models).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.DocumentParts
{
    /// <summary>
    /// The document's current selection. Every change raises <see cref="Changed"/>.
    /// </summary>
    public class DocumentCurrentSelection
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();

        internal DocumentCurrentSelection()
        {
        }

        /// <summary>Raised after the selection was replaced or cleared.</summary>
        public event EventHandler<EventArgs> Changed;

        /// <summary>A copy of the selected items, in selection order.</summary>
        public ModelItemCollection SelectedItems
        {
            get
            {
                var copy = new ModelItemCollection();
                foreach (ModelItem item in _items)
                {
                    copy.Add(item);
                }

                return copy;
            }
        }

        /// <summary>Empties the selection and raises <see cref="Changed"/>.</summary>
        public void Clear()
        {
            _items.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Replaces the selection (duplicates dropped) and raises <see cref="Changed"/>.</summary>
        internal void Replace(IEnumerable<ModelItem> items)
        {
            _items.Clear();
            _items.AddRange(items.Where(item => item != null).Distinct());
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The document's saved selection and search sets.
    /// </summary>
    public class DocumentSelectionSets
    {
        internal DocumentSelectionSets(FolderItem rootItem)
        {
            RootItem = rootItem;
        }

        /// <summary>The root folder of the sets tree.</summary>
        public FolderItem RootItem { get; }

        /// <summary>The root folder's children.</summary>
        public SavedItemCollection Value => RootItem.Children;

        /// <summary>
        /// Removes a set or folder (with its contents) from wherever it is in the tree; false when
        /// it is not in the tree.
        /// </summary>
        public bool Remove(SavedItem item)
        {
            if (item == null || !IsInTree(item))
            {
                return false;
            }

            return item.Parent.Children.Remove(item);
        }

        private bool IsInTree(SavedItem item)
        {
            for (GroupItem group = item.Parent; group != null; group = group.Parent)
            {
                if (ReferenceEquals(group, RootItem))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The document's saved viewpoints.
    /// </summary>
    public class DocumentSavedViewpoints
    {
        internal DocumentSavedViewpoints(FolderItem rootItem)
        {
            RootItem = rootItem;
        }

        /// <summary>The root folder of the viewpoints tree.</summary>
        public FolderItem RootItem { get; }
    }

    /// <summary>
    /// The models loaded in the document, in scene order.
    /// </summary>
    public class DocumentModels : IEnumerable<Model>
    {
        private readonly List<Model> _models;

        internal DocumentModels(List<Model> models)
        {
            _models = models;
        }

        /// <summary>Number of models.</summary>
        public int Count => _models.Count;

        /// <summary>Enumerates the models in order.</summary>
        public IEnumerator<Model> GetEnumerator()
        {
            return _models.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

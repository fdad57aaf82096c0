// Stand-in for the Navisworks host API: the model tree (models, model items, their geometry and
// the item collections the add-ins build).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// One node of a model tree. Each scene node has exactly one instance, so reference equality
    /// is item identity, also after a trip through the COM path.
    /// </summary>
    public class ModelItem
    {
        private readonly List<ModelItem> _children = new List<ModelItem>();
        private readonly bool _hidden;
        private ComPath _path;
        private ComNode _node;

        internal ModelItem(string displayName, Guid instanceGuid, bool hidden, PropertyCategoryCollection categories, int instanceHashCode)
        {
            DisplayName = displayName;
            InstanceGuid = instanceGuid;
            _hidden = hidden;
            PropertyCategories = categories;
            InstanceHashCode = instanceHashCode;
        }

        /// <summary>Name shown in the selection tree.</summary>
        public string DisplayName { get; }

        /// <summary>The item above this one; null for a model's root item.</summary>
        public ModelItem Parent { get; private set; }

        /// <summary>Direct children, in scene order.</summary>
        public IEnumerable<ModelItem> Children => _children.AsReadOnly();

        /// <summary>This item and everything below it, in pre-order (parent before children).</summary>
        public IEnumerable<ModelItem> DescendantsAndSelf
        {
            get
            {
                var stack = new Stack<ModelItem>();
                stack.Push(this);
                while (stack.Count > 0)
                {
                    ModelItem item = stack.Pop();
                    yield return item;
                    for (int i = item._children.Count - 1; i >= 0; i--)
                    {
                        stack.Push(item._children[i]);
                    }
                }
            }
        }

        /// <summary>The item's property categories (never null, possibly empty).</summary>
        public PropertyCategoryCollection PropertyCategories { get; }

        /// <summary>Instance GUID from the scene, or Guid.Empty when the scene gives none.</summary>
        public Guid InstanceGuid { get; }

        /// <summary>A number unique to this item within its document.</summary>
        public int InstanceHashCode { get; }

        /// <summary>True when this item or any item above it is hidden.</summary>
        public bool IsHidden => _hidden || (Parent != null && Parent.IsHidden);

        /// <summary>True when the item itself owns geometry.</summary>
        public bool HasGeometry => Geometry != null;

        /// <summary>The item's own geometry, or null.</summary>
        public ModelGeometry Geometry { get; internal set; }

        /// <summary>The model the item belongs to.</summary>
        public Model Model { get; internal set; }

        /// <summary>
        /// The first geometry in <see cref="DescendantsAndSelf"/> order: the item's own geometry,
        /// else the first found below it; null when the branch has none.
        /// </summary>
        public ModelGeometry FindFirstGeometry()
        {
            foreach (ModelItem item in DescendantsAndSelf)
            {
                if (item.Geometry != null)
                {
                    return item.Geometry;
                }
            }

            return null;
        }

        /// <summary>
        /// World box of all geometry in the branch, hidden items included.
        /// </summary>
        public BoundingBox3D BoundingBox()
        {
            return BoundingBox(false);
        }

        /// <summary>
        /// World box (document units) of the transformed triangles, lines and points of the branch.
        /// With <paramref name="ignoreHidden"/> hidden items add nothing. Empty when nothing adds.
        /// </summary>
        public BoundingBox3D BoundingBox(bool ignoreHidden)
        {
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (ModelItem item in DescendantsAndSelf)
            {
                if (item.Geometry == null || (ignoreHidden && item.IsHidden))
                {
                    continue;
                }

                foreach (ComFragment fragment in item.Geometry.Fragments)
                {
                    fragment.GrowWorldBounds(min, max);
                }
            }

            return BoundingBox3D.FromBounds(min, max);
        }

        internal void AddChild(ModelItem child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        internal int IndexInParent => Parent == null ? 0 : Parent._children.IndexOf(this);

        /// <summary>The item's one COM path, made on first use.</summary>
        internal ComPath ComPath => _path ??= new ComPath(this);

        /// <summary>The item's one COM node, made on first use.</summary>
        internal ComNode ComNode => _node ??= new ComNode(this);
    }

    /// <summary>
    /// An ordered list of model items, as used for selections.
    /// </summary>
    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        private readonly List<ModelItem> _items = new List<ModelItem>();

        /// <summary>Creates an empty collection.</summary>
        public ModelItemCollection()
        {
        }

        /// <summary>Number of items.</summary>
        public int Count => _items.Count;

        /// <summary>The first item, or null when the collection is empty.</summary>
        public ModelItem First => _items.Count > 0 ? _items[0] : null;

        /// <summary>Appends an item; null is rejected.</summary>
        public void Add(ModelItem item)
        {
            _items.Add(item ?? throw new ArgumentNullException(nameof(item)));
        }

        /// <summary>Enumerates the items in order.</summary>
        public IEnumerator<ModelItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One model (file) loaded in the document.
    /// </summary>
    public class Model
    {
        private readonly string _fileName;

        internal Model(string fileName, ModelItem rootItem, int index)
        {
            _fileName = fileName;
            RootItem = rootItem;
            Index = index;
        }

        /// <summary>0-based position of the model in the document.</summary>
        internal int Index { get; }

        /// <summary>The model's root item.</summary>
        public ModelItem RootItem { get; }

        /// <summary>The model's file name.</summary>
        public override string ToString()
        {
            return _fileName;
        }
    }

    /// <summary>
    /// The geometry an item owns: one or more fragments of primitives.
    /// </summary>
    public class ModelGeometry
    {
        internal ModelGeometry(Color activeColor, IReadOnlyList<ComFragment> fragments)
        {
            ActiveColor = activeColor;
            Fragments = fragments;
        }

        /// <summary>The colour the geometry is drawn with, channels 0..1.</summary>
        public Color ActiveColor { get; }

        /// <summary>Number of fragments.</summary>
        public int FragmentCount => Fragments.Count;

        /// <summary>Number of triangles, lines and points over all fragments.</summary>
        public int PrimitiveCount => Fragments.Sum(f => f.PrimitiveCount);

        internal IReadOnlyList<ComFragment> Fragments { get; }
    }
}

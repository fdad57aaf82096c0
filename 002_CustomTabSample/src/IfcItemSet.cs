/*
 * Provides an in-memory list that satisfies xBIM's item-set interfaces and reports each change
 * through collection-change and property-change events. Every member delegates to one private
 * List<T>, so order, duplicates and default equality follow that list. Add, Insert, Remove and
 * RemoveAt raise an Add or Remove event with the affected index plus a "Count" change, Clear
 * raises Reset, and the indexer setter raises Replace. The typed Where and FirstOrDefault filter
 * items by their runtime type before applying the predicate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Xbim.Common;

namespace CustomTabSample
{
    public class IfcItemSet<T> : IItemSet<T>, IList<T>, INotifyCollectionChanged,
        INotifyPropertyChanged, IExpressEnumerable, IItemSet
    {
        private readonly List<T> _items = new List<T>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The set belongs to no entity, so OwningEntity is always null.
        /// </summary>
        public IPersistEntity OwningEntity => null;

        public int Count => this._items.Count;
        public bool IsReadOnly => false;

        /// <summary>
        /// Replacing an item leaves the count as it is, so only "Item[]" is announced, not "Count".
        /// </summary>
        public T this[int index]
        {
            get => this._items[index];
            set
            {
                var oldItem = this._items[index];
                this._items[index] = value;
                this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldItem, index));
                this.RaisePropertyChanged("Item[]");
            }
        }

        public void Add(T item)
        {
            this._items.Add(item);
            var idx = this._items.Count - 1;
            this.RaiseCollectionChanged(NotifyCollectionChangedAction.Add, item, idx);
            this.RaisePropertyChanged("Count");
        }

        /// <summary>
        /// The input is enumerated once into a list, then a single Add event carries all the new
        /// items and the index of the first one.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            var startingIndex = this._items.Count;
            var list = items.ToList();
            this._items.AddRange(list);
            this.RaiseCollectionChanged(NotifyCollectionChangedAction.Add, list, startingIndex);
            this.RaisePropertyChanged("Count");
        }

        public bool Remove(T item)
        {
            var idx = this._items.IndexOf(item);
            if (idx < 0)
                return false;
            this._items.RemoveAt(idx);
            this.RaiseCollectionChanged(NotifyCollectionChangedAction.Remove, item, idx);
            this.RaisePropertyChanged("Count");
            return true;
        }

        /// <summary>
        /// NotifyCollectionChangedEventArgs requires Reset to carry no item and index -1, which is
        /// what is passed here.
        /// </summary>
        public void Clear()
        {
            this._items.Clear();
            this.RaiseCollectionChanged(NotifyCollectionChangedAction.Reset, null, -1);
            this.RaisePropertyChanged("Count");
        }

        public bool Contains(T item)
        {
            return this._items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            this._items.CopyTo(array, arrayIndex);
        }

        public int IndexOf(T item)
        {
            return this._items.IndexOf(item);
        }

        /// <summary>
        /// An index outside 0..Count makes List.Insert throw before any event is raised.
        /// </summary>
        public void Insert(int index, T item)
        {
            this._items.Insert(index, item);
            this.RaiseCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
            this.RaisePropertyChanged("Count");
        }

        /// <summary>
        /// An out-of-range index returns quietly with no change and no event, whereas the indexer
        /// throws for the same index.
        /// </summary>
        public void RemoveAt(int index)
        {
            if (index < 0 || index >= this._items.Count) return;
            var item = this._items[index];
            this._items.RemoveAt(index);
            this.RaiseCollectionChanged(NotifyCollectionChangedAction.Remove, item, index);
            this.RaisePropertyChanged("Count");
        }

        public IEnumerator<T> GetEnumerator() => this._items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this._items.GetEnumerator();

        public T GetAt(int index) => this._items[index];
        public T FirstOrDefault(Func<T, bool> predicate) => this._items.FirstOrDefault(predicate);

        /// <summary>
        /// Only items whose runtime type is TW are tested, so null items are always skipped. The
        /// matches are collected into a new list at call time.
        /// </summary>
        IEnumerable<TW> IItemSet<T>.Where<TW>(Func<TW, bool> predicate)
        {
            var list = new List<TW>();
            foreach (var i in _items)
            {
                if(i is TW)
                {
                    var ii = (TW)(object)i;
                    if (predicate(ii)) list.Add(ii);
                }
            }
            return list;
        }

        /// <summary>
        /// This returns the first item that is a TF and passes the predicate, or default(TF) when
        /// none does.
        /// </summary>
        TF IItemSet<T>.FirstOrDefault<TF>(Func<TF, bool> predicate)
        {
            foreach(var i in _items)
            {
                if(i is TF)
                {
                    var ii = (TF)(object)i;
                    if (predicate(ii)) return ii;
                }
            }
            return default(TF);
        }

        private void RaiseCollectionChanged(NotifyCollectionChangedAction action, object changed, int idx)
        {
            this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changed, idx));
        }

        private void RaiseCollectionChanged(NotifyCollectionChangedAction action, IList changed, int idx)
        {
            this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changed, idx));
        }

        private void RaisePropertyChanged(string propName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}

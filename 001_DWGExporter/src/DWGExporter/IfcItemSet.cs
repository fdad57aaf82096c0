/*
 * Minimal list-backed implementation of the Xbim IItemSet interface, which IFCTriangulationBuilder
 * uses to build coordinate and index rows before adding them to an entity's lists. Each mutating
 * member changes the inner list first and then raises CollectionChanged followed by
 * PropertyChanged, so handlers see the new state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Xbim.Common;

namespace DWGExporter
{
    public class IfcItemSet<T> :
        IItemSet<T>,
        IList<T>,
        INotifyCollectionChanged,
        INotifyPropertyChanged
    {
        private readonly List<T> _items = new List<T>();

        #region IItemSet

        /// <summary>
        /// The set stands alone and is not owned by any persisted entity.
        /// </summary>
        public IPersistEntity OwningEntity => null;

        #endregion

        #region IList<T>

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _items[index];
            set
            {
                T oldItem = _items[index];
                _items[index] = value;
                // Replace notifications carry both the new and the old item at the same index. The
                // "Item[]" name signals a changed indexer value, and Count is not raised because
                // it is unchanged.
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, oldItem, index));
                RaisePropertyChanged("Item[]");
            }
        }

        public void Add(T item)
        {
            _items.Add(item);

            // L'élément est toujours ajouté à la fin : son index vaut Count - 1.
            int index = _items.Count - 1;
            RaiseCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
            RaisePropertyChanged("Count");
        }

        public void AddRange(IEnumerable<T> items)
        {
            int currentCount = _items.Count;
            // The source is copied to a list first so it is enumerated only once, and the same
            // items are both added and reported in a single Add notification that starts at the
            // old count; for example, adding three items to a set of two reports index 2.
            var itemlist = items.ToList();

            _items.AddRange(itemlist);

            // Comme pour Add, on ajoute à la fin : on prend currentCount comme index.
            RaiseCollectionChanged(NotifyCollectionChangedAction.Add, itemlist, currentCount);
            RaisePropertyChanged("Count");
        }

        public bool Remove(T item)
        {
            // Only the first equal item is removed; when none is found, nothing changes and no
            // events are raised.
            int index = _items.IndexOf(item);
            if (index < 0)
                return false;

            _items.RemoveAt(index);

            // On notifie que l'élément a été retiré à cet index.
            RaiseCollectionChanged(NotifyCollectionChangedAction.Remove, item, index);
            RaisePropertyChanged("Count");
            return true;
        }

        public void Clear()
        {
            _items.Clear();
            // Reset carries no items and index -1, telling listeners to reread the whole set.
            RaiseCollectionChanged(NotifyCollectionChangedAction.Reset, null, -1);
            RaisePropertyChanged("Count");
        }

        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public int IndexOf(T item)
        {
            return _items.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            _items.Insert(index, item);
            RaiseCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
            RaisePropertyChanged("Count");
        }

        public void RemoveAt(int index)
        {
            // Out-of-range indexes are ignored without an exception and without events, whereas
            // the indexer and GetAt throw for them.
            if (index < 0 || index >= _items.Count)
                return;

            T removedItem = _items[index];
            _items.RemoveAt(index);

            RaiseCollectionChanged(NotifyCollectionChangedAction.Remove, removedItem, index);
            RaisePropertyChanged("Count");
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        #endregion

        #region Xbim Extensions

        public T GetAt(int index)
        {
            return _items[index];
        }

        public T FirstOrDefault(Func<T, bool> predicate)
        {
            return _items.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Returns only items that are of type TW and satisfy predicate; items of other types are
        /// skipped, and the result is built eagerly as a new list.
        /// </summary>
        IEnumerable<TW> IItemSet<T>.Where<TW>(Func<TW, bool> predicate)
        {
            var results = new List<TW>();
            foreach (object item in _items)
            {
                if (item is TW typedItem && predicate(typedItem))
                {
                    results.Add(typedItem);
                }
            }

            return results;
        }

        TF IItemSet<T>.FirstOrDefault<TF>(Func<TF, bool> predicate)
        {
            foreach (object item in _items)
            {
                if (item is TF typedItem && predicate(typedItem))
                {
                    return typedItem;
                }
            }

            // Returns default(TF) when no item of type TF matches, for example null for reference
            // types.
            return default(TF);
        }

        #endregion

        #region INotifyCollectionChanged

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        private void RaiseCollectionChanged(NotifyCollectionChangedAction action, object changed, int idx)
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changed, idx));
        }

        private void RaiseCollectionChanged(NotifyCollectionChangedAction action, IList changed, int idx)
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changed, idx));
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        #endregion
    }
}

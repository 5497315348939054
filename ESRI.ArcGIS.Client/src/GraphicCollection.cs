using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A specialized ObservableCollection for use with Graphics.
    /// </summary>
    public class GraphicCollection : ObservableCollection<Graphic>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicCollection"/> class.
        /// </summary>
        public GraphicCollection()
            : base()
        { }

        /// <summary>
        /// Gets or sets a value indicating whether the collection is read only.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the collection is read only; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadOnly { get; internal set;  }

        /// <summary>
        /// Inserts an item at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="item">The item.</param>
        /// <exception cref="InvalidOperationException">If the collection is read only.</exception>
        protected override void InsertItem(int index, Graphic item)
        {
            // Only outside changes are blocked. The internal variants write even while the
            // collection is read only.
            if (IsReadOnly) throw new InvalidOperationException(Properties.Resources.Collection_OperationNotSupportOnReadOnlyCollection);
            base.InsertItem(index, item);
        }

        /// <summary>
        /// Internal insert an item which is used when the collection is read only and a graphic is added. This allows the item
        /// to inserted even when the collection is read only.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="item">The item.</param>
        internal void InsertItemInternal(int index, Graphic item)
        {
            // Skips the read-only check but still raises the usual change notices.
            base.InsertItem(index, item);
        }

        /// <summary>
        /// Removes the item at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <exception cref="InvalidOperationException">Thrown if the collection is read only.</exception>
        protected override void RemoveItem(int index)
        {
            if (IsReadOnly) throw new InvalidOperationException(Properties.Resources.Collection_OperationNotSupportOnReadOnlyCollection);
            base.RemoveItem(index);
        }

        /// <summary>
        /// Internal remove an item which is used when the collection is read only and a graphic is removed. This allows the item
        /// to removed even when the collection is read only.
        /// </summary>
        /// <param name="index">The index.</param>
        internal void RemoveItemInternal(int index)
        {
            base.RemoveItem(index);
        }

        /// <summary>
        /// Sets the item at the specified index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="item">The item.</param>
        /// <exception cref="InvalidOperationException">Thrown if the collection is read only.</exception>
        protected override void SetItem(int index, Graphic item)
        {
            if (IsReadOnly) throw new InvalidOperationException(Properties.Resources.Collection_OperationNotSupportOnReadOnlyCollection);
            base.SetItem(index, item); 
        }

        /// <summary>
        /// Internal set an item which is used when the collection is read only and a graphic is replaced. This allows the item
        /// to be replaced even when the collection is read only.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="item">The item.</param>
        internal void SetItemInternal(int index, Graphic item)
        {
            base.SetItem(index, item);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicCollection"/> class.
        /// </summary>
        /// <param name="collection">The collection.</param>
        public GraphicCollection(IEnumerable<Graphic> collection)
            : base(collection)
        { }

        /// <summary>
        /// Clears the items.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if the collection is read only.</exception>
        protected override void ClearItems()
        {
            // Checked first so handlers are never told of a clear that is then refused.
            if (IsReadOnly) throw new InvalidOperationException(Properties.Resources.Collection_OperationNotSupportOnReadOnlyCollection);
            
            // Raised before clearing so handlers can still read the graphics, since the Reset
            // notice that follows carries no old items.
            if (CollectionClearing != null)
                CollectionClearing(this, System.EventArgs.Empty);

            base.ClearItems();
        }

        /// <summary>
        /// Occurs right before the collection is cleared. 
        /// </summary>
        internal event EventHandler CollectionClearing;

        /// <summary>
        /// Adds the range.
        /// </summary>
        /// <param name="items">The items.</param>
        internal void AddRange(IEnumerable<Graphic> items)
        {
            int oldCount = Count;
            foreach (Graphic item in items)
            {
                // Adding through Items skips InsertItem, so there is no read-only check and no
                // notice for each item.
                Items.Add(item);
            }

            int newCount = Count;
            // An empty input raises no notices.
            if (newCount == oldCount)
                return;

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            // "Item[]" is the property name bindings watch for indexer changes.
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));

            // For example, with Count 3, one added item gives an Add notice at index 3, while two
            // or more give a single Reset.
            if ((newCount - oldCount) > 1)
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            else
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, Items[newCount - 1], newCount - 1));
        }

        /// <summary>
        /// Removes the range.
        /// </summary>
        /// <param name="indices">The indices.</param>
        internal void RemoveRange(List<int> indices)
        {
            int oldCount = Count;
            // Descending order keeps each pending index valid, because removing a higher index
            // never shifts lower ones. Distinct stops one index from removing two items; for
            // example {1, 4, 1} removes index 4 and then index 1.
            IEnumerable<int> dIndices = indices.OrderByDescending(x => x).Distinct();
            Graphic removed = null;
            foreach (int index in dIndices)
            {
                // Keeps the first removed item, which is the one reported when exactly one item is
                // removed.
                if (removed == null)
                    removed = Items[index];
                // Removing through Items skips RemoveItem, so there is no read-only check and no
                // notice for each item.
                Items.RemoveAt(index);
            }

            int newCount = Count;
            if (newCount == oldCount)
                return;

            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // Several removals are announced as one Reset and a single removal as Remove. With
            // only one distinct index, indices[0] is that index.
            if ((oldCount - newCount) > 1)
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            else
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, indices[0]));
        }
    }
}

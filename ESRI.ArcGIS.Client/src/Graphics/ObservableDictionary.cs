using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ESRI.ArcGIS.Client.Graphics
{
    /// <summary>
    /// A dictionary of attributes that raises <see cref="ValueChanged"/> when a value is added,
    /// replaced or removed, or when it is cleared.
    /// </summary>
    public class ObservableDictionary : IDictionary<string, object>
    {
        private readonly Dictionary<string, object> items;

        /// <summary>
        /// Initializes a new, empty instance of the <see cref="ObservableDictionary"/> class.
        /// </summary>
        public ObservableDictionary()
        {
            items = new Dictionary<string, object>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObservableDictionary"/> class holding a
        /// copy of the given values; null gives an empty dictionary.
        /// </summary>
        public ObservableDictionary(IDictionary<string, object> dictionary)
        {
            items = dictionary == null ? new Dictionary<string, object>() : new Dictionary<string, object>(dictionary);
        }

        /// <summary>
        /// Raised after a value is added (Add), replaced by a different value (Replace) or removed
        /// (Remove), and after the dictionary is cleared (Reset, with no key).
        /// </summary>
        public event System.EventHandler<DictionaryChangedEventArgs> ValueChanged;

        /// <summary>
        /// Gets or sets the value of a key; setting a key that is absent adds it.
        /// </summary>
        public object this[string key]
        {
            get { return items[key]; }
            set
            {
                object oldValue;
                if (items.TryGetValue(key, out oldValue))
                {
                    items[key] = value;
                    if (!Equals(oldValue, value))
                        OnValueChanged(NotifyCollectionChangedAction.Replace, key, oldValue, value);
                }
                else
                {
                    items[key] = value;
                    OnValueChanged(NotifyCollectionChangedAction.Add, key, null, value);
                }
            }
        }

        public void Add(string key, object value)
        {
            items.Add(key, value);
            OnValueChanged(NotifyCollectionChangedAction.Add, key, null, value);
        }

        public bool Remove(string key)
        {
            object oldValue;
            if (!items.TryGetValue(key, out oldValue))
                return false;
            items.Remove(key);
            OnValueChanged(NotifyCollectionChangedAction.Remove, key, oldValue, null);
            return true;
        }

        public void Clear()
        {
            items.Clear();
            OnValueChanged(NotifyCollectionChangedAction.Reset, null, null, null);
        }

        public bool ContainsKey(string key)
        {
            return items.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return items.TryGetValue(key, out value);
        }

        public ICollection<string> Keys
        {
            get { return items.Keys; }
        }

        public ICollection<object> Values
        {
            get { return items.Values; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
        {
            return ((ICollection<KeyValuePair<string, object>>)items).Contains(item);
        }

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, object>>)items).CopyTo(array, arrayIndex);
        }

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
        {
            if (!((ICollection<KeyValuePair<string, object>>)items).Contains(item))
                return false;
            return Remove(item.Key);
        }

        private void OnValueChanged(NotifyCollectionChangedAction action, string key, object oldValue, object newValue)
        {
            System.EventHandler<DictionaryChangedEventArgs> handler = ValueChanged;
            if (handler != null)
                handler(this, new DictionaryChangedEventArgs(action, key, oldValue, newValue));
        }
    }
}

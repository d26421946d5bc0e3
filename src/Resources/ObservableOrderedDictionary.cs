/*
 * Keeps values in an observable, ordered list and also indexes them by a key computed from each
 * value with the supplied function. The list-changing methods hide the base ones with new, so they
 * keep the index in step only when called through this type; calls through a base or interface
 * reference skip the index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RalriRix.Resources
{
    public class ObservableOrderedDictionary<TKey, TValue> :
        ObservableCollection<TValue>
    {
        private Dictionary<TKey, TValue> dictionary;
        private Func<TValue, TKey> getKeyFunction;

        public ObservableOrderedDictionary(Func<TValue, TKey> f)
            : base()
        {
            dictionary = new Dictionary<TKey, TValue>();
            this.getKeyFunction = f;
        }

        /// <summary>
        /// Unlike Add, building from a sequence throws if two values share a key.
        /// </summary>
        public ObservableOrderedDictionary(Func<TValue, TKey> f, IEnumerable<TValue> list)
            : base(list)
        {
            this.getKeyFunction = f;
            dictionary = new Dictionary<TKey, TValue>();
            foreach (TValue x in this)
            {
                dictionary.Add(getKeyFunction(x), x);
            }
        }

        public ObservableOrderedDictionary(Func<TValue, TKey> f, IList<TValue> list)
            : base(list)
        {
            this.getKeyFunction = f;
            dictionary = new Dictionary<TKey, TValue>();
            foreach (TValue x in this)
            {
                dictionary.Add(getKeyFunction(x), x);
            }
        }

        public TValue this[TKey key]
        {
            get
            {
                // A missing key gives default(TValue) rather than an exception.
                return dictionary.ContainsKey(key) ? dictionary[key] : default(TValue);
            }
        }

        public new void Insert(int index, TValue item)
        {
            base.Insert(index, item);
            // A duplicate key is ignored: the item still enters the list, but the index keeps
            // pointing at the first item with that key.
            try
            {
                dictionary.Add(getKeyFunction(item), item);
            }
            catch (ArgumentException)
            {
            }
        }

        public new void Add(TValue item)
        {
            base.Add(item);
            try
            {
                dictionary.Add(getKeyFunction(item), item);
            }
            catch (ArgumentException)
            {
            }
        }
        
        public new void Clear()
        {
            base.Clear();
            dictionary.Clear();
        }

        public new bool Contains(TValue item)
        {
            // Tests by key only, so a different item with the same key counts as contained.
            return dictionary.ContainsKey(getKeyFunction(item));
        }

        public bool ContainsKey(TKey key)
        {
            return dictionary.ContainsKey(key);
        }

        public new void Remove(TValue item)
        {
            base.Remove(item);
            RemoveKeyOf(item);
        }

        public new void RemoveAt(int index)
        {
            TValue x = base[index];
            base.RemoveAt(index);
            RemoveKeyOf(x);
        }

        /// <summary>
        /// The key leaves the index only with the item it names, not with another item of the same
        /// key.
        /// </summary>
        private void RemoveKeyOf(TValue item)
        {
            TKey key = getKeyFunction(item);
            if (EqualityComparer<TValue>.Default.Equals(this[key], item))
                dictionary.Remove(key);
        }

        /// <summary>
        /// Call this after a value's key has changed: it looks the value up under its old key and
        /// moves it to the new one. A missing old key throws, and a new key already in use throws
        /// after the old entry is gone.
        /// </summary>
        public void RefreshKey(TKey key)
        {
            TValue x = dictionary[key];
            TKey newKey = getKeyFunction(x);
            if (!key.Equals(newKey))
            {
                dictionary.Remove(key);
                dictionary.Add(newKey, x);
            }
        }
    }
}

/*
 * Keeps a two-way map: the inherited dictionary maps each key to its value and Reversed maps each
 * value back to its key, so each value belongs to one key only. Every mutating member changes both
 * maps together and rejects a key or value already held by another entry, while lookups by value
 * go through Reversed.
 */
using System;
using System.Collections.Generic;

namespace zaldarel
{
    public class BiDictionary<T1,T2>:Dictionary<T1, T2>
    {
        /// <summary>
        /// Must hold the exact inverse of the base entries; changing it directly breaks that
        /// pairing.
        /// </summary>
        public Dictionary<T2, T1> Reversed;

        public BiDictionary() : base()
            => this.Reversed = new Dictionary<T2, T1>();
        /// <summary>
        /// Copies the source into both maps; a value repeated in the source makes Reversed.Add
        /// throw, so construction fails.
        /// </summary>
        public BiDictionary(IDictionary<T1, T2> dictionary) : base(dictionary)
        {
            Reversed = new Dictionary<T2, T1>();
            foreach (var item in dictionary)
                Reversed.Add(item.Value,item.Key);
        }
        /// <summary>
        /// Each map gets its own comparer, so key equality and value equality are set separately.
        /// </summary>
        public BiDictionary(IEqualityComparer<T1> comparer1, IEqualityComparer<T2> comparer2) : base(comparer1)
            => this.Reversed = new Dictionary<T2, T1>(comparer2);
        public BiDictionary(int capacity) : base(capacity)
            => this.Reversed = new Dictionary<T2, T1>(capacity);
        public BiDictionary(IDictionary<T1, T2> dictionary, IEqualityComparer<T1> comparer1, IEqualityComparer<T2> comparer2) : base(dictionary,comparer1)
        {
            Reversed = new Dictionary<T2, T1>(comparer2);
            foreach (var item in dictionary)
                Reversed.Add(item.Value, item.Key);
        }
        public BiDictionary(int capacity, IEqualityComparer<T1> comparer1, IEqualityComparer<T2> comparer2) : base(capacity, comparer1) =>
            this.Reversed = new Dictionary<T2, T1>(capacity,comparer2);

        public new T2 this[T1 key]
        {
            get { return base[key]; }
            set
            {
                // Checked before any change, so a value of another key leaves both maps untouched;
                // the key must already exist or base[key] throws.
                if (Reversed.TryGetValue(value, out var owner) && !Comparer.Equals(owner, key))
                    throw new Exception("zaldarel BiDictionary, Duplicate Value");
                // Dropping the old value before adding the new one keeps one reverse entry per
                // key: for {1: "a"}, setting this[1] = "b" removes "a" and adds "b" pointing to 1.
                Reversed.Remove(base[key]);
                Reversed.Add(value, key);
                base[key] = value;
            }
        }
        public T1 this[T2 key]
        {
            get { return Reversed[key]; }
            set
            {
                // Checked first, so a key of another value changes nothing; the value must
                // already be mapped or Reversed[key] throws.
                if (base.TryGetValue(value, out var owner) && !Reversed.Comparer.Equals(owner, key))
                    throw new Exception("zaldarel BiDictionary, Duplicate Key");
                base.Remove(Reversed[key]);
                base.Add(value, key);
                Reversed[key] = value;
            }
        }
        /// <summary>
        /// Same as Add(key, value) with the arguments swapped, so both duplicate checks still
        /// apply.
        /// </summary>
        public void Add(T2 value, T1 key) => Add(key, value);
        public new void Add(T1 key, T2 value)
        {
            // Both checks come before either insert, so a rejected pair leaves both maps as they
            // were.
            if (base.ContainsKey(key))
                throw new Exception("zaldarel BiDictionary, Duplicate Key");
            if (Reversed.ContainsKey(value))
                throw new Exception("zaldarel BiDictionary, Duplicate Value");
            base.Add(key, value);
            Reversed.Add(value, key);
        }
        public bool ContainsValue(T2 value) => Reversed.ContainsKey(value);
        public new bool Remove(T1 key)
        {
            // Reads the value through base[key] first, so a missing key throws instead of
            // returning false.
            Reversed.Remove(base[key]);
            return base.Remove(key);
        }
        public bool Remove(T2 value)
        {
            base.Remove(Reversed[value]);
            return Reversed.Remove(value);
        }
        public new void Clear()
        {
            base.Clear();
            Reversed.Clear();
        }
    }
}

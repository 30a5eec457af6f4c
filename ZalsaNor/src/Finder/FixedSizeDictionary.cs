/*
 * Keeps at most a fixed number of key/value pairs and drops the key inserted earliest once that
 * limit is reached. A queue records keys in first-insertion order next to the dictionary that
 * holds the values. Both must change together so that they hold the same keys.
 */
using System;
using System.Collections.Generic;

namespace ZalsaNor.Finder
{
    public class FixedSizeDictionary<TKey, TValue>
    {
        private readonly int _capacity;
        private readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();
        private readonly Queue<TKey> _queue = new Queue<TKey>();

        public FixedSizeDictionary(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentException("Capacity must be greater than zero.");
            }

            _capacity = capacity;
        }

        public void Add(TKey key, TValue value)
        {
            if (_dictionary.ContainsKey(key))
            {
                _dictionary[key] = value;
            }
            else
            {
                // Eviction happens only when a new key is added. With capacity 2, adding A, then
                // B, then C dequeues A and removes it. Overwriting a key that is already present
                // keeps its old place in the queue.
                if (_dictionary.Count >= _capacity)
                {
                    TKey oldestKey = _queue.Dequeue();
                    _dictionary.Remove(oldestKey);
                }
                _queue.Enqueue(key);
                _dictionary[key] = value;
            }
        }

        public bool TryAndGet(TKey key, out TValue value)
        {
            if (_dictionary.TryGetValue(key, out value))
            {
                return true;
            }

            value = default(TValue);
            return false;
        }

        public TValue Get(TKey key)
        {
            if (_dictionary.TryGetValue(key, out TValue value))
            {
                return value;
            }

            throw new KeyNotFoundException($"Key '{key}' not found.");
        }
    }
}

/*
 * Keeps a thread-safe sliding window of the most recent float levels, at most capacity of them,
 * and reports whether the window is full and what its median is; every member takes the same lock.
 */
namespace CalriFen.PlayerPriority
{
    using System.Collections.Generic;

    public class LevelsHistory
    {
        private readonly List<float> _history;
        private readonly int _capacity;
        private readonly object _lock = new object();

        public LevelsHistory(int capacity)
        {
            _capacity = capacity;
            _history = new List<float>(capacity);
        }

        public void Add(float level)
        {
            lock (_lock)
            {
                _history.Add(level);
                // Dropping the oldest entry caps the list at capacity: with capacity 3, adding 1,
                // 2, 3, 4 leaves 2, 3, 4.
                if (_history.Count > _capacity)
                    _history.RemoveAt(0);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _history.Clear();
            }
        }

        public bool IsFull
        {
            get
            {
                lock (_lock)
                {
                    return _history?.Count == _capacity;
                }
            }
        }

        public float Median
        {
            get
            {
                lock (_lock)
                {
                    var sorted = new List<float>(_history.ToArray());
                    sorted.Sort();
                    int mid = sorted.Count / 2;
                    // Even counts take the lower of the two middle values: for 4 sorted values mid
                    // is 2 and index 1 is used, while for 5 index 2 is used. An empty history
                    // gives index -1, which throws.
                    return sorted[mid + (sorted.Count % 2 == 0 ? -1 : 0)];
                }
            }
        }
    }
}

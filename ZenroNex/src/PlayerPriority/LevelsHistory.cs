using System.Collections.Generic;

namespace ZenroNex.PlayerPriority
{
    /// <summary>
    /// Fixed-size sliding window of samples; the oldest one is dropped once the window holds more
    /// than the capacity.
    /// </summary>
    public class LevelsHistory
    {
        private readonly List<float> _history;
        private readonly int _capacity;
        private object _lock = new object();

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

                if (_history.Count > _capacity)
                    _history.RemoveAt(0);
            }
        }

        /// <summary>
        /// Unlike Add and Median, this does not take the lock.
        /// </summary>
        public void Clear()
        {
            _history.Clear();
        }

        public bool IsFull
        {
            // Reads Count without the lock.
            get { return _history.Count == _capacity; }
        }

        public float Median
        {
            get
            {
                lock (_lock)
                {
                    List<float> sortedLevels = new List<float>(_history.ToArray());
                    sortedLevels.Sort();

                    // For an even count this picks the lower middle value, e.g. count 10 gives
                    // index 4; for count 5 it gives index 2. An empty window throws.
                    int middle = sortedLevels.Count / 2;
                    return sortedLevels[middle + (sortedLevels.Count % 2 == 0 ? -1 : 0)];
                }
            }
        }
    }
}

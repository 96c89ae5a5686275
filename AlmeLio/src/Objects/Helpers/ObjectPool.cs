using System;
using System.Collections.Generic;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// Thread-safe object pool.
    /// </summary>
    public class ObjectPool<T> where T : class
    {
        private readonly Func<T> _factory;
        private readonly List<T> _items = new();
        private readonly System.Threading.Lock _sync = new System.Threading.Lock();

        public ObjectPool(Func<T> factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public T Get()
        {
            lock (_sync)
            {
                int size = _items.Count;
                if (size > 0)
                {
                    // Takes from the end, so the most recently returned item is handed out first
                    // and the front of the list holds the longest-idle items.
                    T item = _items[size - 1];
                    _items.RemoveAt(size - 1);
                    return item;
                }
            }

            // The factory runs outside the lock, so slow construction does not block other
            // callers.
            return _factory();
        }

        public void Return(T item)
        {
            if (item == null) return;

            lock (_sync)
            {
                _items.Add(item);
            }
        }

        /// <summary>
        /// Number of items currently parked in the pool.
        /// </summary>
        public int Count
        {
            get { lock (_sync) { return _items.Count; } }
        }

        /// <summary>
        /// Drops the leading run of items that satisfy <paramref name="isStale"/>
        /// (oldest first), invoking <paramref name="onDrop"/> for each one removed. The
        /// trailing run of fresh items is left for immediate reuse.
        /// </summary>
        public int TrimIdle(Func<T, bool> isStale, Action<T> onDrop)
        {
            List<T> drop = null;

            lock (_sync)
            {
                int i = 0;
                while (i < _items.Count && isStale(_items[i])) i++;

                if (i > 0)
                {
                    drop = _items.GetRange(0, i);
                    _items.RemoveRange(0, i);
                }
            }

            if (drop == null) return 0;

            // onDrop runs outside the lock, and any exception it throws is swallowed so the
            // remaining items are still handled.
            foreach (T item in drop)
            {
                try { onDrop?.Invoke(item); } catch { }
            }

            return drop.Count;
        }
    }
}

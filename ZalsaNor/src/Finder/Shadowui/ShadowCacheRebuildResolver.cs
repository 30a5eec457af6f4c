using System;
using System.Collections.Concurrent;

namespace ZalsaNor.Finder.Shadowui
{
    /// <summary>
    /// Thread safe class with callbacks on ui changes, which might happen in moment of finding element in windows
    /// </summary>
    public class ShadowCacheRebuildResolver
    {


        /// <summary>
        /// Each handle's CacheData event is re-raised from this class with the window handle. A
        /// second Setup for a handle releases the handlers of the first.
        /// </summary>
        public void Setup(IntPtr windowHandle)
        {
            CalbeFen.Logger.Log.DebugFormat("Setup handlers of Ui changes detection for window handle {0}", windowHandle);
            Cleanup(windowHandle);
            var cacheData = new CacheData(windowHandle);
            cacheData.OnUiChanged += CacheDataOnOnUiChanged;
            _data[windowHandle] = cacheData;
        }

        private void CacheDataOnOnUiChanged(object sender, IntPtr windowHandle)
        {
            OnUiChanged?.Invoke(this, windowHandle);
        }

        public void Cleanup(IntPtr windowHandle)
        {
            if (_data.TryRemove(windowHandle, out var value))
            {
                // Unsubscribes before disposing, so events raised during disposal are not
                // forwarded.
                value.OnUiChanged -= CacheDataOnOnUiChanged;
                value.Dispose();
            }
        }

        public bool IsBeingChanged(IntPtr windowHandle)
        {
            // An unknown handle reports no change in progress.
            if (_data.TryGetValue(windowHandle, out var value))
            {
                return value.IsBeingChanged();
            }

            return false;
        }

        public event EventHandler<IntPtr> OnUiChanged;

        public void UpdateFoundElementsAmount(IntPtr windowHandle, int amountOfElements)
        {
            if (_data.TryGetValue(windowHandle, out var value))
            {
                value.UpdateLastElementsAmount(amountOfElements);
            }
        }

        private readonly ConcurrentDictionary<IntPtr, CacheData> _data = new ConcurrentDictionary<IntPtr, CacheData>();
    }
}

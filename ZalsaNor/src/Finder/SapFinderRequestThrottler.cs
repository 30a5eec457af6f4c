/*
 * Remembers which request keys failed recently and reports a key as throttled for two seconds
 * after its latest failure. One shared instance maps each key to a timestamp holder. Add starts or
 * restarts the window, Remove ends it, and IsThrottled checks it.
 */
using System;
using System.Collections.Concurrent;

namespace ZalsaNor.Finder
{
    class FailedRequest
    {
        internal bool IsThrottled
        {
            get 
            {
                // Uses local clock time. A failure stamped at 10.0 s is still throttled at 12.0 s
                // and is no longer throttled at 12.1 s.
                TimeSpan diff = DateTime.Now - _throttleMoment;
                return diff.TotalMilliseconds <= THROTTLE_INTERVAL_IN_MS; 
            }
        }
        DateTime _throttleMoment;

        const double THROTTLE_INTERVAL_IN_MS = 2000d;

        internal FailedRequest()
        {
            Throttle();
        }

        internal void Throttle()
        {
            _throttleMoment = DateTime.Now;
        }
    }

    public class SapFinderRequestThrottler
    {
        public static SapFinderRequestThrottler Instance
        {
            get => _instance;
        }
        private static SapFinderRequestThrottler _instance = new SapFinderRequestThrottler();

        private ConcurrentDictionary<string, FailedRequest> _failedRequests = new ConcurrentDictionary<string, FailedRequest>();

        public void Add(string key)
        {
            if (!_failedRequests.TryGetValue(key, out var failedRequest))
            {
                _failedRequests.TryAdd(key, new FailedRequest());
            }
            else
            {
                // A repeat failure restarts the two-second window from now and does not add to it.
                failedRequest.Throttle();
            }
        }

        public void Remove(string key)
        {
            _failedRequests.TryRemove(key, out var failedRequest);
        }

        public bool IsThrottled(string key)
        {
            if (_failedRequests.TryGetValue(key, out var failedRequest))
            {
                return failedRequest.IsThrottled;
            }
            // A key that was never added, or has been removed, is not throttled.
            return false;
        }
    }
}

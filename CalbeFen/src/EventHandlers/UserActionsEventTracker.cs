using CalbeFen.Observer;
using CalbeFen.WindowsAPI.Enum;
using log4net;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CalbeFen.EventHandlers
{
    /// <summary>
    /// Base for the keyboard and mouse trackers. Each tracker holds its own map from window handle
    /// to the actions to report for it.
    /// </summary>
    public abstract class UserActionsEventTracker
    {
        //ConcurrentDictionary to store window handles & its events [key: hwnd, value: List<UserActions>]
        protected ConcurrentDictionary<int, List<UserActions>> _userActionsEventMap =
            new ConcurrentDictionary<int, List<UserActions>>();

        //Common API method for Keyboard & Mouse- Called to register hook for user events
        public abstract void RegisterHook();

        //Common API method for Keyboard & Mouse - Called to unregister all hooks for user events
        public abstract void UnRegisterHook();


        //API method to Track events for a given window
        public void TrackEvents(int windowHandle, List<UserActions> userActions)
        {
            Logger.Log.DebugFormat("Adding window to track events for windowhandle: {0}. Events:{1}",
                windowHandle, String.Join(",", userActions));
            try
            {
                // Re-registering a handle replaces its action list instead of failing.
                if (!_userActionsEventMap.TryAdd(windowHandle, userActions))
                {
                    _userActionsEventMap[windowHandle] = userActions;
                }
            }
            catch (Exception e)
            {
                Logger.Log.ErrorFormat("Error in adding window details to track events. Error: {0}", e);
            }
        }

        //API method to Remove any tracked window
        public void RemoveWindowToTrack(int windowHandle)
        {
            Logger.Log.DebugFormat("Removing window track events for windowhandle: {0} ", windowHandle);
            try
            {
                // Removing a handle that is not tracked is a no-op.
                _userActionsEventMap.TryRemove(windowHandle, out var discard);
            }
            catch (Exception e)
            {
                Logger.Log.ErrorFormat("Error in removing window from tracked window events. Error: {0}", e);
            }
        }

        /// <summary>
        /// Clears only the tracked windows; installed hooks stay active.
        /// </summary>
        public virtual void ClearEvents()
        {
            _userActionsEventMap.Clear();
        }
    }
}

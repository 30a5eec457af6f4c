/*
 * Extension helpers for UI Automation elements, path strings and a synchronization context's task,
 * plus a handler that turns user-event requests into tracker calls. The sibling index helper
 * fetches the parent's children afresh and counts until it meets the element. For a register
 * request, the handler parses a comma list of numeric ids and splits the known ones into mouse and
 * keyboard actions. Each non-empty group goes to its tracker for the given window. An unregister
 * request removes the window from both trackers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UIAutomationClient;
using CalbeFen.Contract;
using CalbeFen.Observer;
using CalbeFen.WindowsAPI.Enum;
using static CalbeFen.Win32.NativeMethods;

namespace CalbeFen
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Gets the index of the element relative to siblings on left.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="walker">The walker.</param>
        /// <returns>index </returns>
        public static int GetElementIndexRelativeToSiblingsOnLeft(this IUIAutomationElement element, IUIAutomationTreeWalker walker)
        {
            // Returns -1 for a null element or one without a parent; otherwise the zero-based
            // position among the parent's children.
            if (element is null)
                return -1;
            IUIAutomation automation = AutomationUtil.GetAutomation();
            IUIAutomationElement parent = walker.GetParentElement(element);
            if (parent is null)
                return -1;
            var children = parent.FindAll(TreeScope.TreeScope_Children, automation.CreateTrueCondition());
            int index = 0;
            // If no child compares equal, the loop runs to the end and the child count is
            // returned, e.g. 4 for a parent with four children.
            for (int i = 0; i < children.Length; i++)
            {
                var child = children.GetElement(i);
                if (automation.CompareElements(element, child) == 1)
                {
                    break;
                }
                index++;
            }
            return index;
        }


        /// <summary>
        /// Same rule as the private helper in HelperMethods: false for blank input, for invalid
        /// path characters or for any exception.
        /// </summary>
        public static bool ValidatePathName(this string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                char[] invalids = System.IO.Path.GetInvalidPathChars();
                foreach (char value in invalids)
                {
                    if (path.Contains(value.ToString()))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static string ToUnicode(this string text)
        {
            return CommonUtil.ToUnicode(text);
        }

        public static bool IsTaskRunning(this WFSynchronizationContext syncContext)
        {
            // Created, WaitingForActivation, WaitingToRun and Running count as still running;
            // RanToCompletion, Faulted, Canceled and WaitingForChildrenToComplete do not.
            return syncContext.ScheduledTask.Status == TaskStatus.Running || syncContext.ScheduledTask.Status == TaskStatus.WaitingForActivation
                || syncContext.ScheduledTask.Status == TaskStatus.WaitingToRun || syncContext.ScheduledTask.Status == TaskStatus.Created;
        }

    }

    public class FinderEventHandler
    {
        public static void AddOrRemoveUserEvents(Contract.RequestData.EventRegistration info)
        {
            try
            {
                if (info.notificationType == Contract.RequestData.Message.registeruserevents)
                {
                    if (!string.IsNullOrWhiteSpace(info.event_ids))
                    {
                        int parsed = 0;
                        // A non-numeric entry leaves parsed at 0 because TryParse fails, e.g.
                        // "1,x,3" gives 1, 0, 3. Ids that match none of the cases below are
                        // dropped, while duplicates are added again.
                        var eventIds = info.event_ids.Split(',').Select(x => { int.TryParse(x, out parsed); return parsed; }).ToArray();
                        var mouseUserEvents = new List<UserActions>();
                        var keyboardUserEvents = new List<UserActions>();
                        foreach (int id in eventIds)
                        {
                            switch (id)
                            {
                                case (int)UserActions.CLICK:
                                case (int)UserActions.HOVER:
                                case (int)UserActions.RIGHTCLICK:
                                    {
                                        mouseUserEvents.Add((UserActions)id);
                                        break;
                                    }
                                case (int)UserActions.KEYENTER:
                                case (int)UserActions.KEYTAB:
                                case (int)UserActions.KEYESC:
                                    {
                                        keyboardUserEvents.Add((UserActions)id);
                                        break;
                                    }
                            }
                        }
                        // Each tracker is called only when its group is non-empty, so a list
                        // holding only keyboard ids never touches the mouse tracker.
                        if (mouseUserEvents.Count > 0)
                            EventHandlers.MouseEventsTracker.Instance.TrackEvents(info.wnd_handle, mouseUserEvents);
                        if (keyboardUserEvents.Count > 0)
                            EventHandlers.KeyboardEventTracker.Instance.TrackEvents(info.wnd_handle, keyboardUserEvents);
                    }
                }
                else if (info.notificationType == Contract.RequestData.Message.unregisteruserevents)
                {
                    // A zero or negative handle makes unregistering do nothing.
                    if (info.wnd_handle > 0)
                    {
                        EventHandlers.MouseEventsTracker.Instance.RemoveWindowToTrack(info.wnd_handle);
                        EventHandlers.KeyboardEventTracker.Instance.RemoveWindowToTrack(info.wnd_handle);
                    }
                }
            }
            catch (Exception ex) { Logger.Log.Error(ex); }
        }
    }
}

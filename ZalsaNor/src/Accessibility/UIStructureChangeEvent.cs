/*
 * Forwards UI Automation structure-change notifications for one window to the shadow UI that
 * ShadowUIManager keeps for that window handle. Added children go to Add, removed children go to
 * Remove, and reordered or invalidated children trigger Reorder. Any other change type is ignored.
 */
using System;
using UIAutomationClient;
using ZalsaNor.Finder.Shadowui;

namespace ZalsaNor.Accessibility
{
    public class UIStructureChangeEvent : IUIAutomationStructureChangedEventHandler
    {
        /// <summary>
        /// It is a pointer to the main window
        /// </summary>
        private readonly IntPtr WindowHandle;

        public UIStructureChangeEvent(IntPtr WindowHandle)
        {
            this.WindowHandle = WindowHandle;
        }

        public void HandleStructureChangedEvent(IUIAutomationElement element, StructureChangeType changeType, System.Array runtimeId)
        {
            switch (changeType)
            {
                case StructureChangeType.StructureChangeType_ChildAdded:
                case StructureChangeType.StructureChangeType_ChildrenBulkAdded:
                    // The manager is looked up by handle again on every event rather than being
                    // held by this handler.
                    ShadowUIManager.GetFor(WindowHandle).Add(element, runtimeId);
                    break;

                case StructureChangeType.StructureChangeType_ChildRemoved:
                case StructureChangeType.StructureChangeType_ChildrenBulkRemoved:
                    ShadowUIManager.GetFor(WindowHandle).Remove(element, runtimeId);
                    break;

                // Reorder gets neither the element nor the runtime id, so these two change types
                // pass on no detail about which children changed.
                case StructureChangeType.StructureChangeType_ChildrenReordered:
                case StructureChangeType.StructureChangeType_ChildrenInvalidated:
                    ShadowUIManager.GetFor(WindowHandle).Reorder();
                    break;
            }
        }
    }
}

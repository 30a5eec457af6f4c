// Stand-in for Windows UI Automation (the COM interop assembly UIAutomationClient), which Mono on
// Linux does not have. It declares the types and members this repository calls, with the ids UI
// Automation gives them; Desktop.cs answers them from the stand-in desktop file.
using System;

namespace UIAutomationClient
{
    public enum TreeScope
    {
        TreeScope_Element = 1,
        TreeScope_Children = 2,
        TreeScope_Descendants = 4,
        TreeScope_Subtree = 7
    }

    public enum StructureChangeType
    {
        StructureChangeType_ChildAdded = 0,
        StructureChangeType_ChildRemoved = 1,
        StructureChangeType_ChildrenInvalidated = 2,
        StructureChangeType_ChildrenBulkAdded = 3,
        StructureChangeType_ChildrenBulkRemoved = 4,
        StructureChangeType_ChildrenReordered = 5
    }

    public interface IUIAutomationStructureChangedEventHandler
    {
        void HandleStructureChangedEvent(IUIAutomationElement sender, StructureChangeType changeType, Array runtimeId);
    }

    public interface IUIAutomationEventHandler
    {
        void HandleAutomationEvent(IUIAutomationElement sender, int eventId);
    }

    public struct tagRECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    public struct tagPOINT
    {
        public int x;
        public int y;
    }

    public static class UIA_PropertyIds
    {
        public const int UIA_RuntimeIdPropertyId = 30000;
        public const int UIA_BoundingRectanglePropertyId = 30001;
        public const int UIA_ProcessIdPropertyId = 30002;
        public const int UIA_ControlTypePropertyId = 30003;
        public const int UIA_LocalizedControlTypePropertyId = 30004;
        public const int UIA_NamePropertyId = 30005;
        public const int UIA_IsEnabledPropertyId = 30010;
        public const int UIA_AutomationIdPropertyId = 30011;
        public const int UIA_ClassNamePropertyId = 30012;
        public const int UIA_HelpTextPropertyId = 30013;
        public const int UIA_IsControlElementPropertyId = 30016;
        public const int UIA_IsContentElementPropertyId = 30017;
        public const int UIA_NativeWindowHandlePropertyId = 30020;
        public const int UIA_IsOffscreenPropertyId = 30022;
        public const int UIA_FrameworkIdPropertyId = 30024;
        public const int UIA_ValueValuePropertyId = 30045;
        public const int UIA_AriaRolePropertyId = 30101;
    }

    public static class UIA_ControlTypeIds
    {
        public const int UIA_WindowControlTypeId = 50032;
    }

    public interface IUIAutomationCondition
    {
    }

    /// <summary>
    /// Only CurrentState is declared here. The real pattern interface also has CurrentName,
    /// CurrentValue, CurrentRole and the Do/Select methods.
    /// </summary>
    public interface IUIAutomationLegacyIAccessiblePattern
    {
        uint CurrentState { get; }
    }

    /// <summary>
    /// This stub declares no members, while the real IAccessible interface exposes the MSAA
    /// properties and methods such as accName, accRole and accChildCount.
    /// </summary>
    public interface IAccessible
    {
    }

    public interface IUIAutomationCacheRequest
    {
        void AddProperty(int propertyId);
    }

    public interface IUIAutomationElementArray
    {
        int Length { get; }
        IUIAutomationElement GetElement(int index);
    }

    public interface IUIAutomationElement
    {
        string CurrentName { get; }
        string CurrentAutomationId { get; }
        string CurrentClassName { get; }
        int CurrentControlType { get; }
        string CurrentLocalizedControlType { get; }
        string CurrentFrameworkId { get; }
        string CurrentHelpText { get; }
        string CurrentAriaRole { get; }
        int CurrentIsEnabled { get; }
        int CurrentIsOffscreen { get; }
        int CurrentCulture { get; }
        tagRECT CurrentBoundingRectangle { get; }
        tagRECT CachedBoundingRectangle { get; }
        Array GetRuntimeId();
        object GetCurrentPropertyValue(int propertyId);
        object GetCachedPropertyValue(int propertyId);
        object GetCurrentPattern(int patternId);
        IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition);
        IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition);
        IUIAutomationElementArray FindAllBuildCache(TreeScope scope, IUIAutomationCondition condition, IUIAutomationCacheRequest cacheRequest);
    }

    public interface IUIAutomationTreeWalker
    {
        IUIAutomationElement GetParentElement(IUIAutomationElement element);
        IUIAutomationElement GetFirstChildElement(IUIAutomationElement element);
        IUIAutomationElement GetNextSiblingElement(IUIAutomationElement element);
        IUIAutomationElement GetPreviousSiblingElement(IUIAutomationElement element);
        IUIAutomationElement GetParentElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
        IUIAutomationElement GetFirstChildElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
        IUIAutomationElement GetNextSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
        IUIAutomationElement GetPreviousSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest);
    }

    public interface IUIAutomation
    {
        IUIAutomationTreeWalker ControlViewWalker { get; }
        IUIAutomationElement GetRootElement();
        IUIAutomationElement ElementFromHandle(IntPtr hwnd);
        IUIAutomationCondition CreateTrueCondition();
        IUIAutomationCondition CreatePropertyCondition(int propertyId, object value);
        IUIAutomationCondition CreateAndConditionFromArray(Array conditions);
        IUIAutomationCondition CreateOrConditionFromArray(Array conditions);
        IUIAutomationTreeWalker CreateTreeWalker(IUIAutomationCondition condition);
        IUIAutomationCacheRequest CreateCacheRequest();
        int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2);
        int CompareRuntimeIds(Array runtimeId1, Array runtimeId2);
        void AddAutomationEventHandler(int eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationEventHandler handler);
        void RemoveAutomationEventHandler(int eventId, IUIAutomationElement element, IUIAutomationEventHandler handler);
        void AddStructureChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationStructureChangedEventHandler handler);
        void RemoveStructureChangedEventHandler(IUIAutomationElement element, IUIAutomationStructureChangedEventHandler handler);
    }
}

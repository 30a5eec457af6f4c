/*
 * Contract for a shadow copy of an automation element tree. Elements are added and removed one at
 * a time or in bulk, and queries by plain search, CSS selector or control type return the matching
 * elements.
 */
using System.Collections.Generic;
using UIAutomationClient;
using ZalsaNor.Finder.Shadowui;

namespace ZalsaNor.Finder
{
    public interface IShadowUI
    {
        int MinPercentageMatchNeeded { get; set; }

        void Add(IUIAutomationElement element, System.Array runtimeId);

        void AddMany(List<IUIAutomationElement> allElements);

        void Remove(IUIAutomationElement element, System.Array runtimeId);

        void Reorder();

        List<IUIAutomationElement> Find(FinderQueryData query);

        List<IUIAutomationElement> FindElementsUsingCss(FinderQueryData query);

        List<IUIAutomationElement> FindByControlType(FinderQueryData query);

        object GetPropertyInfo(string property);

        void ClearShadowUICache();

        int ElementsCount { get; }
    }
}

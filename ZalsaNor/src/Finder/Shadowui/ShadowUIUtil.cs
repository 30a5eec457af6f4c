/*
 * Resolves desktop CSS-style selector requests against a window's element cache. A request with no
 * next selector is matched in one step. Otherwise each selector in the chain is matched in turn,
 * and its results are narrowed to those that sit under the previous step's matches, compared by
 * runtime ID. An nth-child step instead reads the previous elements' children live through UI
 * Automation. The cache comes from ShadowUIManager.GetFor, so a lookup on a window without a cache
 * creates an empty one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Finder.Helper;

namespace ZalsaNor.Finder.Shadowui
{
    public static class ShadowUIUtil
    {
        /// <summary>
        /// Only the matching fields are copied. The chain link, child_index and lookup_scope are
        /// not carried, so the callers read them from the request directly.
        /// </summary>
        public static FinderQueryData GetFinderQuery(Request request)
        {
            return new FinderQueryData()
            {
                AutomationId = request.automation_id,
                Name = request.name,
                ControlType = request.control_type_id,
                ClassName = request.class_name,
                HelpText = request.help_text,
                IsDisplaySelectorFlow = request.is_display_selector_flow,
                Attributes = request.attributes,
                Filters = request.filters
            };
        }

        public static List<IUIAutomationElement> FindDirectCssSelectorStep(Request request, IntPtr mainWindowHandle, CancellationToken token)
        {
            // Cancellation is checked once, before the search, and the cache lookup itself does
            // not take the token.
            token.ThrowIfCancellationRequested();
            FinderQueryData query = GetFinderQuery(request);
            IShadowUI instanceOfShadowUI = ShadowUIManager.GetFor(mainWindowHandle);
            
            return instanceOfShadowUI.FindElementsUsingCss(query);
        }

        public static List<IUIAutomationElement> FindInCacheUsingCss(Request request, IntPtr mainWindowHandle, CancellationToken token)
        {
            List<IUIAutomationElement> foundElementsInCache;
            IShadowUI instanceOfShadowUI = ShadowUIManager.GetFor(mainWindowHandle);
            
            // With no next selector the request is a single step and is searched directly in the
            // cache.
            if (request.next_desktop_selector == null)
            {
                foundElementsInCache = FindDirectCssSelectorStep(request, mainWindowHandle, token);
            }
            else
            {
                foundElementsInCache = FindHierarchicalCssSelectorStep(request, instanceOfShadowUI, token);
            }

            return foundElementsInCache;
        }

        public static List<IUIAutomationElement> FindHierarchicalCssSelectorStep(Request request, IShadowUI instanceOfShadowUI, CancellationToken token)
        {
            // The token is checked only here and not between the steps of the chain.
            token.ThrowIfCancellationRequested();
            List<IUIAutomationElement> elements = new List<IUIAutomationElement>();
            List<IUIAutomationElement> previousElements = new List<IUIAutomationElement>();
            // Each step narrows the previous step's matches. An empty step stops the chain and
            // returns an empty list.
            while (request != null)
            {
                // For a chain window > pane > button, the first step finds every window in the
                // cache. The second keeps the panes under those windows, and the third keeps the
                // buttons under those panes. The list from the last step that ran is returned.
                elements = GetCurrentElements(request, instanceOfShadowUI, previousElements);
                if (!elements.Any()) 
                {
                    break;
                }
                request = request.next_desktop_selector;
                previousElements = elements;
            }
            return elements;
        }

        public static List<IUIAutomationElement> GetCurrentElements(Request request, IShadowUI instanceOfShadowUI, List<IUIAutomationElement> previousElements)
        {
            List<IUIAutomationElement> elements;
            FinderQueryData query = GetFinderQuery(request);

            // child_index is 1-based; 0 or less means no nth-child filter.
            if (request.child_index > 0)
            {
                // This path draws only on the previous step's elements, so on the first step,
                // where previousElements is empty, it yields an empty list.
                elements = FilterBasedOnNthChildWithCondition(request, previousElements);
            }
            else
            {
                elements = FindElementsForHierarchyBasedFiltering(query, request, instanceOfShadowUI);
                // With no previous elements (the first step), the matches are not filtered by
                // hierarchy.
                if (previousElements.Count > 0)
                {
                    // lookup_scope is cast straight to TreeScope, so its numbers must match the
                    // TreeScope values.
                    elements = FilterBasedOnHierarchy(elements, previousElements, (TreeScope) request.lookup_scope);
                }
            }
            return elements;
        }

        public static List<IUIAutomationElement> FilterBasedOnNthChildWithCondition(Request request, List<IUIAutomationElement> previousElements)
        {
            List<IUIAutomationElement> elements = new List<IUIAutomationElement>();
            var automation = AutomationUtil.GetAutomation();
            IUIAutomationCacheRequest cacheRequest = ShadowUIManager.GetCacheRequest();
            foreach (IUIAutomationElement element in previousElements)
            {
                List<IUIAutomationCondition> conditions = new List<IUIAutomationCondition>();
                // Only children of the requested control type are counted. A child_index of 2
                // therefore picks a parent's second button, not its second child overall.
                conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, request.control_type_id));
                // This is a live cross-process query for each parent, not a cache lookup.
                IUIAutomationElementArray childElements = element.FindAllBuildCache(TreeScope.TreeScope_Children, automation.CreateAndConditionFromArray(conditions.ToArray()), cacheRequest);
                // A parent with fewer matching children than child_index contributes nothing, so
                // the index never runs past the end of the array.
                if (request.child_index > childElements.Length)
                {
                    continue;
                }
                // child_index is 1-based and GetElement is 0-based, hence the minus one. The
                // attributes are checked only after indexing. If the indexed child fails them,
                // that parent contributes nothing, even if a later child of the same type would
                // match.
                IUIAutomationElement indexedChild = childElements.GetElement(request.child_index - 1);
                if(CheckIfElementMatchesConditions(request, indexedChild)) {
                    elements.Add(indexedChild);
                }
            }
            return elements;
            
        }

        public static List<IUIAutomationElement> FindElementsForHierarchyBasedFiltering(FinderQueryData query, Request request, IShadowUI instanceOfShadowUI)
        {
            // With no attributes only the control type is matched, which is cheaper than the CSS
            // path.
            if (request.attributes == null || request.attributes.Count == 0)
            {
                return instanceOfShadowUI.FindByControlType(query);
            }
            return instanceOfShadowUI.FindElementsUsingCss(query);
        }

        public static List<IUIAutomationElement> FilterBasedOnHierarchy(List<IUIAutomationElement> currentElements,
            List<IUIAutomationElement> previousElements,
            TreeScope treeScope)
        {
            var retained = new List<IUIAutomationElement>();
            // Keys are built from runtime IDs, and ToDictionary throws if two previous elements
            // share an ID.
            var previousElementsDictionary =
                previousElements.ToDictionary(x => CommonUtil.CreateUniqueId(CommonUtil.GetPropertyValue(UIA_PropertyIds.UIA_RuntimeIdPropertyId, x)), x => x);
            var automation = AutomationUtil.GetAutomation();
            IUIAutomationTreeWalker walker = automation.ControlViewWalker;
            
            foreach (var currentElement in currentElements)
            {
                // GetParentElement on the control view walker returns the nearest ancestor in the
                // control view, so ancestors outside that view are passed over.
                var parent = walker.GetParentElement(currentElement);

                // The Children scope checks only the direct parent. Any other scope climbs
                // ancestors until one matches or the root is passed.
                if (treeScope == TreeScope.TreeScope_Children)
                {
                    if (parent != null)
                    {
                        var parentId =
                            CommonUtil.CreateUniqueId(CommonUtil.GetPropertyValue(
                                UIA_PropertyIds.UIA_RuntimeIdPropertyId, parent));
                        if (previousElementsDictionary.ContainsKey(parentId))
                        {
                            retained.Add(currentElement);
                        }
                    }
                }
                else
                {
                    // An element with no matching ancestor is dropped only after the climb goes
                    // past the root. The cost therefore grows with the depth of the tree, with one
                    // live call per level.
                    while (parent != null)
                    {
                        var parentId =
                            CommonUtil.CreateUniqueId(CommonUtil.GetPropertyValue(
                                UIA_PropertyIds.UIA_RuntimeIdPropertyId, parent));
                        if (previousElementsDictionary.ContainsKey(parentId))
                        {
                            retained.Add(currentElement);
                            break;
                        }

                        parent = walker.GetParentElement(parent);
                    }
                }
            }

            return retained;
        }
        public static bool CheckIfElementMatchesConditions(Request request, IUIAutomationElement element)
        {
            // Null attributes match any element; an empty list also matches, because the loop
            // never runs.
            if (request.attributes == null)
            {
                return true;
            }
            for (int index = 0; index < request.attributes.Count; index++)
            {
                var property = request.attributes[index];
                // Every attribute must match, and the first one that fails ends the check.
                if (!CSSHelper.IsMatch(property.attribute, property.value, property.type, element))
                {
                    return false;
                }
            }
            return true;
        }

    }
}

/*
 * Builds UI Automation queries and element marks, overriding two steps of FinderV1. FindFirst
 * turns a Request into property conditions and runs them as one AND condition under the given
 * element. These are the control type and attribute filters from getDefaultConditions, then the
 * automation id, name, class name and help text when they are present. In the display selector
 * flow, GenerateMarks fetches only the parent, siblings and index that the requested additional
 * keys ask for, builds marks from them, and can store the element in one of two lookup caches.
 * Outside that flow it defers to FinderV1.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Log = CalbeFen.Logger;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;

namespace ZalsaNor
{
    public class FinderV2 : FinderV1
    {
    /// <summary>
    /// Always returns at least the control type condition, so FindFirst never builds an AND
    /// condition from an empty array. Only attributes that use the "=" operator and carry one of
    /// three known names add a condition; all others are ignored.
    /// </summary>
    private List<IUIAutomationCondition> getDefaultConditions(Request request, IUIAutomation automation)
    {
      int controlTypeId = request.control_type_id;
      int windowProcessId = GetWindowProcessID(mainWindowHandle);
      List<IUIAutomationCondition> conditions = new List<IUIAutomationCondition>();
      // The control type condition is added whether or not the request has attributes.
      conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, controlTypeId));
      if (request.attributes == null || request.attributes.Count == 0)
        return conditions;
      foreach (AdditionalProperty attribute in request.attributes)
      {
        // The value counts as true only when its text is "true" in any letter case: "TRUE" gives
        // true, while "yes" or "1" gives false. This attribute is matched against the IsEnabled
        // property.
        if (attribute.attribute.Equals(TaldabexConstants.PROPERTIES.IsNumberEditorValue.ToString()) && attribute.type.Equals("="))
          conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsEnabledPropertyId, attribute.value.ToString().ToLower().Equals("true")));
        if (attribute.attribute.Equals(TaldabexConstants.PROPERTIES.IsOffscreen.ToString()) && attribute.type.Equals("="))
          conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsOffscreenPropertyId, attribute.value.ToString().ToLower().Equals("true")));
        // Matched by exact value, so the text must equal the localized control type string that UI
        // Automation reports.
        if (attribute.attribute.Equals(TaldabexConstants.PROPERTIES.LocalizedControlType.ToString()) && attribute.type.Equals("="))
          conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_LocalizedControlTypePropertyId, attribute.value));
      }
      return conditions;
    }

        public override IUIAutomationElement FindFirst(
          Request request,
          IntPtr mainWindowHandle,
          IUIAutomationElement element,
          TreeScope treeScope,
          IUIAutomation automation,
          CancellationToken token = default(CancellationToken))
        {
            List<IUIAutomationCondition> conditions = getDefaultConditions(request, automation);

           
            // Empty or whitespace-only ids are skipped, so they never narrow the search.
            if (!string.IsNullOrWhiteSpace(request.automation_id))
            {
                conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId, request.automation_id));
                Log.Log.DebugFormat("FinderV2:Adding Automation ID for Finder Condition: {0}", request.automation_id);
            }
            

            // Unlike the other string fields, name is checked with IsNullOrEmpty, so a
            // whitespace-only name such as " " is still added as a condition.
            if (!string.IsNullOrEmpty(request.name))
            {
                Log.Log.DebugFormat("FinderV2:Adding Name for Finder Condition: {0}",request.name);
                conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, request.name));
            }

            if (!string.IsNullOrWhiteSpace(request.class_name))
            {
                Log.Log.DebugFormat("FinderV2:Adding ClassName for Finder Condition : {0}",request.class_name);
                conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ClassNamePropertyId, request.class_name));
            }
            

            if (!string.IsNullOrWhiteSpace(request.help_text))
            {
                Log.Log.DebugFormat("FinderV2:Adding HelpText for Finder Condition : {0}",request.help_text);
                conditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_HelpTextPropertyId, request.help_text));
            }

            // Cancellation is checked once, before the query runs; the token does not interrupt
            // the FindFirst call itself.
            token.ThrowIfCancellationRequested();

            Log.Log.DebugFormat("FinderV2:Executing Query with condition: {0}",conditions);
            // Every condition must match. The search covers treeScope relative to element, and UI
            // Automation returns null when nothing matches.
            return element.FindFirst(treeScope, automation.CreateAndConditionFromArray(conditions.ToArray()));
        }

        public override MarksV1 GenerateMarks(IUIAutomationTreeWalker walker, IUIAutomationElement element, bool addElementToCache, int counter, IUIAutomation automation, bool isValidationTip = false, CancellationToken token = default(CancellationToken))
        {
            // Outside the display selector flow, the base class builds the marks and none of the
            // steps below run.
            if (!request.is_display_selector_flow)
            {
                return base.GenerateMarks(walker, element, addElementToCache, counter, automation, isValidationTip, token);
            }

            IUIAutomationElement parentElement = null;
            // Each related element is fetched only when at least one property of its group was
            // requested, which saves tree-walker calls; elements that were not requested stay
            // null.
            if (PropertiesRequested(typeof(TaldabexConstants.PARENT_PROPERTIES)))
            {
                parentElement = walker.GetParentElement(element);
            }

            IUIAutomationElement nextSibling = null;
            if (PropertiesRequested(typeof(TaldabexConstants.FOLLOWING_SIBLING_PROPERTIES)))
            {
                nextSibling = walker.GetNextSiblingElement(element);
            }

            IUIAutomationElement previousSibling = null;
            if (PropertiesRequested(typeof(TaldabexConstants.PRECENDING_SIBLING_PROPERTIES)))
            {
                previousSibling = walker.GetPreviousSiblingElement(element);
            }

            // The value -1 means the element's index was not requested.
            int element_index = -1;
            if (PropertyRequested(TaldabexConstants.PROPERTIES.Element_Index.ToString()))
            {
                element_index = element.GetElementIndexRelativeToSiblingsOnLeft(walker);
            }

            // The parent's index is computed whether or not any parent properties were requested.
            int parent_element_index = parentElement.GetElementIndexRelativeToSiblingsOnLeft(walker);

            MarksV1 marks = GenerateMarks(element, parentElement, nextSibling, previousSibling, element_index, parent_element_index, isValidationTip);

            // Checked after the marks are built but before caching, so a cancelled request adds no
            // cache entry.
            token.ThrowIfCancellationRequested();

            if (addElementToCache)
            {
                // The transaction cache files the element under the request's finder_request_id;
                // otherwise the element goes into the shared ElementLookUpCache. In both cases
                // lookup_id receives the key that the cache returns.
                if (useTransactionCache)
                {
                    marks.lookup_id = ElementLookupCacheV2.Instance.AddOrUpdateElement(request.finder_request_id, new CalbeFen.UIAutomationElement(element));

                }
                else
                    marks.lookup_id = ElementLookUpCache.addElement(new CalbeFen.UIAutomationElement(element));
            }
            return marks;
        }

        /// <summary>
        /// Returns true if any name of the given enum, lowercased, is in additionalKeys; for
        /// example, a member named Text matches the key "text". Keys must therefore be stored in
        /// lowercase to match. Enum.GetNames throws if type is not an enum.
        /// </summary>
        private bool PropertiesRequested(Type type)
        {
            var names = Enum.GetNames(type);
            foreach (var name in names)
            {
                if (additionalKeys.Contains(name.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Single-name form of PropertiesRequested, so "Element_Index" matches the key
        /// "element_index".
        /// </summary>
        private bool PropertyRequested(string property)
        {
            if (additionalKeys.Contains(property.ToLower()))
            {
                return true;
            }
            return false;
        }
    }
}

/*
 * Falls back from the shadow UI cache search to a live UI Automation search when the base search
 * at 50 percent finds nothing. FindAll tries conditions in a fixed order: automation id, name,
 * class name, then help text. Each is joined with the control type and the supported request
 * attributes built by getCSSConditions, the search stops at the first step that finds anything,
 * and the last step uses the attribute conditions alone. Every element the live search returns is
 * added to the window's shadow UI cache under its runtime id, so later cache searches can see it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Observer;
using ZalsaNor.Finder.Shadowui;
using static CalbeFen.TaldabexConstants;
using static UIAutomationClient.UIA_PropertyIds;
using Array = System.Array;

namespace ZalsaNor.Finder.Strategy
{
    /// <summary>
    /// This does a real UIA search: Root.FindAll(TreeScope.Descendants, condition).
    /// Useful when the cache misses or is stale.
    /// </summary>
    public class UIAutomationFindAllStrategy : ElementFinderStrategy
    {
        /// <summary>
        /// matchPercentage is not passed on, and the base search always runs at 50. The live search
        /// starts from AutomationUtil.GetAutomationRootElement rather than from the request's
        /// window, while hWnd selects the shadow UI cache that receives the results.
        /// </summary>
        public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token, int matchPercentage = 80)
        {
            var elements = base.FindElements(request, token, 50);
            if (elements.Count != 0) return elements;
            var hWnd = new IntPtr(Convert.ToInt32(request.wnd_handle));
            var shadowUi = ShadowUIManager.GetFor(hWnd);
            var root = AutomationUtil.GetAutomationRootElement();
            var automation = AutomationUtil.GetAutomation();
            var findAllResult = FindAll(request, hWnd, root, TreeScope.TreeScope_Descendants, automation, token);
            // A null or empty result returns the empty list and adds nothing to the cache.
            if (findAllResult == null || findAllResult.Length <= 0) return elements;
            {
                for (var x = 0; x < findAllResult.Length; x++)
                {
                    var element = findAllResult.GetElement(x);
                    elements.Add(element);
                    shadowUi.Add(element, element.GetRuntimeId());
                }
            }

            return elements;
        }

        /// <summary>
        /// Each step runs only while nothing has been found, so a single automation id hit hides
        /// any name match. Name is skipped only when null or empty, while the other three also skip
        /// whitespace-only values. Cancellation is checked before every FindAll, and the elapsed
        /// time goes to IPCObserver except when a cancellation throws first.
        /// </summary>
        private IUIAutomationElementArray FindAll(Request request,IntPtr mainWindowHandle, IUIAutomationElement element, TreeScope treeScope, IUIAutomation automation, CancellationToken token = default)
        {
            // The token's hash code only tags the log lines, so one search can be followed across
            // them.
            var tokenId = token.GetHashCode();
            Logger.Log.DebugFormat("FindAll with token {0}", tokenId);
            IUIAutomationElementArray result = null;
            var defaultCssConditions = getCSSConditions(request, automation);
            var totalFound = 0;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            if (!string.IsNullOrWhiteSpace(request.automation_id))
            {
                result = FindElementBy("find using Automation ID: {0} Token:{1}", UIA_AutomationIdPropertyId, request.automation_id);
                totalFound = result?.Length ?? 0;
            }
            if (totalFound == 0 && !string.IsNullOrEmpty(request.name))
            {
                result = FindElementBy("find using Name: {0} Token:{1}", UIA_NamePropertyId, request.name);
                totalFound = result?.Length ?? 0;
            }
            if (totalFound == 0 && !string.IsNullOrWhiteSpace(request.class_name))
            {
                result = FindElementBy("find using ClassName: {0} Token:{1}", UIA_ClassNamePropertyId, request.class_name);
                totalFound = result?.Length ?? 0;
            }
            if (totalFound == 0 && !string.IsNullOrWhiteSpace(request.help_text))
            {
                result = FindElementBy("find using HelpText: {0} Token:{1}", UIA_HelpTextPropertyId, request.help_text);
                totalFound = result?.Length ?? 0;
            }

            if (totalFound == 0)
            {
                Logger.Log.DebugFormat("find using ControlType: {0} Token:{1}",
                    request.control_type_id, tokenId);
                token.ThrowIfCancellationRequested();
                // Uses control type and attributes alone; with no usable attributes this matches
                // every descendant of that control type.
                result = element.FindAll(treeScope, automation.CreateAndConditionFromArray(defaultCssConditions.ToArray()));
            }

            stopwatch.Stop();
            IPCObserver.Instance.Process(stopwatch.Elapsed, "UIAutomationFindAllStrategy->FindAll");
            return result;

            // Helper function to reduce code duplication
            IUIAutomationElementArray FindElementBy(string logMessage, int propertyId, object propertyValue)
            {
                Logger.Log.DebugFormat(logMessage, propertyValue, tokenId);
                // Copies the shared list, so each step adds only its own property condition and
                // the final step still sees the base conditions.
                var findConditions = defaultCssConditions.ToList();
                findConditions.Add(automation.CreatePropertyCondition(propertyId, propertyValue));
                token.ThrowIfCancellationRequested();
                return element.FindAll(treeScope, automation.CreateAndConditionFromArray(findConditions.ToArray()));
            }
        }

        /// <summary>
        /// Always starts with the control type condition, then adds one condition for each
        /// attribute whose name is one of the five supported keys and whose type is "=". Keys are
        /// lower case and matched exactly, so "Class_Name" is skipped. Example: is_offscreen =
        /// "True" becomes IsOffscreen == true, and any value other than "true" in any casing
        /// becomes false. Other attributes pass their value unchanged.
        /// </summary>
        protected List<IUIAutomationCondition> getCSSConditions(Request request,IUIAutomation automation)
        {
            var defaultCssConditions = new List<IUIAutomationCondition>
            {
                {automation.CreatePropertyCondition(UIA_ControlTypePropertyId, request.control_type_id)}
            };
            if (request.attributes == null || request.attributes.Count == 0) return defaultCssConditions;
            var supportedAttributes = new Dictionary<string, int>
            {
                {PROPERTIES.class_name.ToString().ToLower(), UIA_ClassNamePropertyId},
                {PROPERTIES.help_text.ToString().ToLower(), UIA_HelpTextPropertyId},
                {PROPERTIES.is_enabled.ToString().ToLower(), UIA_PropertyIds.UIA_IsEnabledPropertyId},
                {PROPERTIES.is_offscreen.ToString().ToLower(), UIA_IsOffscreenPropertyId},
                {PROPERTIES.value_pattern.ToString().ToLower(), UIA_PropertyIds.UIA_ValueValuePropertyId}
            };

            foreach (var attribute in request.attributes)
            {
                if (!supportedAttributes.ContainsKey(attribute.attribute) || !attribute.type.Equals("=")) continue;
                var propertyId = supportedAttributes[attribute.attribute];
                if (attribute.attribute.Equals(PROPERTIES.is_enabled.ToString().ToLower()) ||
                    attribute.attribute.Equals(PROPERTIES.is_offscreen.ToString().ToLower()))
                {
                    bool value = attribute.value.ToString().ToLower().Equals("true");
                    defaultCssConditions.Add(automation.CreatePropertyCondition(propertyId, value));
                }
                else
                    defaultCssConditions.Add(
                        automation.CreatePropertyCondition(propertyId, attribute.value));
            }

            return defaultCssConditions;
        }
    }
}

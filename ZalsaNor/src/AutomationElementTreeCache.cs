/*
 * Builds an index of one window's UI Automation elements by walking the filtered control tree
 * breadth-first, then answers lookups by exact or partial property value. WalkElementTree clears
 * and refills two maps: one from each automation element to its tree node, and one from a property
 * name and value to the nodes that have that value. populateDictionary does the second filling.
 * GetElementsFromDictionary serves exact matches and WildCardFilterSearch serves prefix, suffix
 * and substring matches, and both read only what the last walk stored. After each walk the indexed
 * nodes are kept, so the next walk can set the shared hasElementTreeChanged flag when it meets a
 * node not among them.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;

namespace ZalsaNor
{
    public class AutomationElementTreeCache : ElementTreeCache
    {
        /// <summary>
        /// These strings are the outer keys of propertyToElementTreeCacheMap, so lookups must pass
        /// exactly these values. control_type, is_enabled and is_offscreen are indexed, but
        /// WildCardFilterSearch matches none of them.
        /// </summary>
        public static string automationIdProperty = "automation_id";
        public static string nameProperty = "name";
        public static string controlTypeProperty = "control_type";
        public static string classNameProperty = "class_name";
        public static string helpTextProperty = "help_text";
        public static string isEnabledProperty = "is_enabled";
        public static string isOffScreenProperty = "is_offscreen";
        public static string valuePatternProperty = "value_pattern";

        /// <summary>
        /// Maps each automation element met in the walk to its node. The walk uses it to find the
        /// node of a dequeued element, so a child's node has to be added here before the child is
        /// dequeued.
        /// </summary>
        public ConcurrentDictionary<IUIAutomationElement, AutomationElementTree> elementToTreeCache =
            new ConcurrentDictionary<IUIAutomationElement, AutomationElementTree>();

        /// <summary>
        /// Two levels: property key, then property value, then every node with that value. For
        /// example, two buttons named "OK" give ["name"]["OK"] a list of two nodes.
        /// </summary>
        public ConcurrentDictionary<string, Dictionary<string, List<AutomationElementTree>>>
            propertyToElementTreeCacheMap =
                new ConcurrentDictionary<string, Dictionary<string, List<AutomationElementTree>>>();

        /// <summary>
        /// Holds the nodes indexed by the previous walk. A node appears once for each property it
        /// had a non-empty value for, so entries can repeat.
        /// </summary>
        public List<AutomationElementTree> lookupElementsForDelta = new List<AutomationElementTree>();

        /// <summary>
        /// Rebuilds both indexes from scratch on every call, walking breadth-first from the
        /// window's root element. Any element a lookup returns comes from the most recent walk.
        /// While the walk runs, the maps are partly filled, and isCacheWalkActive is true so
        /// callers can tell; a walk that is cancelled or fails clears the flag and leaves the maps
        /// partly filled.
        /// </summary>
        public override void WalkElementTree(IntPtr windowHandle, int multiFindTreewalk, CancellationToken token)
        {
            isCacheWalkActive = true;
            try
            {
                propertyToElementTreeCacheMap.Clear();
                elementToTreeCache.Clear();
                // The stopwatch is stopped in ResetCounterForNextTreeWalk, which uses the elapsed
                // time of this walk to space out the next one.
                stopWatch.Restart();
                IUIAutomation automation = AutomationUtil.GetAutomation();
                IUIAutomationElement root = AutomationUtil.GetAutomation().ElementFromHandle(windowHandle);
                // Kept as the title of the walked window. CanWalkElementTree compares the current
                // title with it to force a new walk when the window changes.
                pageTitle = CommonUtil.GetWindowDetails(windowHandle).title;
                IUIAutomationTreeWalker walker = automation.ControlViewWalker;
                List<IUIAutomationCondition> condList = new List<IUIAutomationCondition>
                {
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsOffscreenPropertyId, false),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsEnabledPropertyId, true),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_IsControlElementPropertyId, true),
                };
            
                // Replaces the control view walker, so only children that are on screen, enabled
                // and control elements are visited, and whole subtrees under a filtered-out
                // element are skipped.
                walker = automation.CreateTreeWalker(automation.CreateAndConditionFromArray(condList.ToArray()));

                Queue<IUIAutomationElement> queue = new Queue<IUIAutomationElement>();
                IUIAutomationElement child = null;
                IUIAutomationElement previousSibling = null;
                // The root is enqueued without the condition check, so it is indexed even if it is
                // off screen or disabled.
                queue.Enqueue(root);
                while (queue.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    var node = queue.Dequeue();
                    AutomationElementTree parentElementTree = null;
                    // Only the root reaches this branch with a new node, because every child gets
                    // its node at TryAdd before it is queued.
                    if (!elementToTreeCache.ContainsKey(node))
                    {
                        parentElementTree = new AutomationElementTree(node, null);
                        elementToTreeCache.TryAdd(node, parentElementTree);
                    }

                    // If TryAdd found the element already present, the earlier node stays in the
                    // map and is the one used here, while the earlier parent's children list still
                    // holds the newer node.
                    parentElementTree = elementToTreeCache[node];
                    // The snapshot is empty on the first walk, so no change is flagged then.
                    // Later, any visited node not found by List.Contains sets the flag, and this
                    // code only ever sets it to true.
                    if (lookupElementsForDelta.Count > 0)
                    {
                        hasElementTreeChanged = hasElementTreeChanged || !lookupElementsForDelta.Contains(parentElementTree);
                    }

                    List<AutomationElementTree> nodeChildren = new List<AutomationElementTree>();
                    if (elementToTreeCache.ContainsKey(node))
                    {
                        // The condition is true for every dequeued element, since each was put in
                        // the map before it was queued.
                        child = walker.GetFirstChildElement(node);
                        previousSibling = default;
                        while (child != null)
                        {
                            AutomationElementTree childElement = new AutomationElementTree(child, parentElementTree);
                            nodeChildren.Add(childElement);
                            elementToTreeCache.TryAdd(child, childElement);
                            queue.Enqueue(child);
                            // Sibling links are set to the raw elements, not to nodes. The first
                            // child gets a null previous sibling, and the last child gets the null
                            // returned when the walker runs out.
                            childElement.setPrevSibling(previousSibling);
                            previousSibling = child;
                            child = walker.GetNextSiblingElement(child);
                            childElement.setNextsibling(child);
                        }
                    }
                
                    // Children are set even when the list is empty, so a leaf ends with an empty
                    // list.
                    parentElementTree.setChildren(nodeChildren);
                    var nodeTree = elementToTreeCache.ContainsKey(node) ? elementToTreeCache[node] : default;
                    populateDictionary(automationIdProperty,nodeTree.automation_id , parentElementTree);
                    populateDictionary(nameProperty, nodeTree.name, parentElementTree);
                    populateDictionary(controlTypeProperty,nodeTree.type ,parentElementTree);
                    populateDictionary(classNameProperty,nodeTree.class_name ,parentElementTree);
                    populateDictionary(helpTextProperty, nodeTree.help_text, parentElementTree);
                    // The two flags are lower-cased, so exact lookups on them must use lower-case
                    // values.
                    populateDictionary(isEnabledProperty, nodeTree.is_enabled.ToLower() , parentElementTree);
                    populateDictionary(isOffScreenProperty, nodeTree.is_offscreen.ToLower() , parentElementTree);
                    populateDictionary(valuePatternProperty ,nodeTree.value_pattern ,parentElementTree);
                }

                // The snapshot is rebuilt only after a walk completes. A cancelled walk keeps the
                // previous snapshot for the next comparison.
                lookupElementsForDelta.Clear();

                var allDictionaryElements = propertyToElementTreeCacheMap.Values;
                foreach (var element in allDictionaryElements)
                {
                    foreach (var list in element.Values)
                    {
                        foreach(var treeElement in list)
                        {
                            lookupElementsForDelta.Add(treeElement);
                        }
                    }
                }
            }
            finally
            {
                // A cancelled or failed walk ends here too, so the cache is not left marked as
                // mid-walk; the maps keep what it had indexed until the next walk.
                isCacheWalkActive = false;
            }
        }

        private void populateDictionary(string property, string propertyValue , AutomationElementTree automationElementTreeCacheElement)
        {
            // Null or empty values are not indexed, so an element with no name cannot be found by
            // name.
            if (string.IsNullOrEmpty(propertyValue)) return;

            // The inner dictionary for a property is created the first time that property has a
            // non-empty value.
            var similarDictionary = propertyToElementTreeCacheMap.ContainsKey(property) ? propertyToElementTreeCacheMap[property] : null;
            if(similarDictionary == null)
            {
                similarDictionary = new Dictionary<string, List<AutomationElementTree>>();
                propertyToElementTreeCacheMap.TryAdd(property, similarDictionary);
            }

            var list = similarDictionary.ContainsKey(propertyValue) ? similarDictionary[propertyValue] : null;
            if(list == null)
            {
                list = new List<AutomationElementTree>();
                similarDictionary.Add(propertyValue,list);
            }
            // Duplicate values are kept. Each element with the same value is appended to the same
            // list in walk order, which is breadth-first.
            list.Add(automationElementTreeCacheElement);
        }

        /// <summary>
        /// Exact-match lookup. It returns the stored list itself rather than a copy, so changing
        /// the result changes the index until the next walk.
        /// </summary>
        public override List<AutomationElementTree> GetElementsFromDictionary(string property,string propertyValue)
        {
            if (propertyToElementTreeCacheMap.ContainsKey(property) && propertyToElementTreeCacheMap[property].ContainsKey(propertyValue))
            {
                return propertyToElementTreeCacheMap[property][propertyValue];
            }

            // An unknown property or value gives a new empty list, never null.
            return new List<AutomationElementTree>();
        }
        /// <summary>
        /// Matches a partial value against the distinct indexed values of one property, then merges
        /// the node lists of every matching value. For example, with names "Save", "Save As" and
        /// "Open", a "startsWith" search for "Save" returns the nodes of the first two. An
        /// unrecognized type or attribute leaves the result empty.
        /// </summary>
        public List<AutomationElementTree> WildCardFilterSearch(AdditionalProperty additionalProperty)
        {
            List<List<AutomationElementTree>> matchedValueList = new List<List<AutomationElementTree>>();
            List<AutomationElementTree> matchedElementTrees = new List<AutomationElementTree>();
            // A property that no element had a non-empty value for during the last walk has no
            // index, so nothing matches it.
            if (!propertyToElementTreeCacheMap.ContainsKey(additionalProperty.attribute ?? string.Empty)) return matchedElementTrees;
            // String.StartsWith, EndsWith and Contains are used with their default comparisons,
            // which are case-sensitive.
            if (additionalProperty.type == "startsWith")
            {
                if (additionalProperty.attribute == automationIdProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[automationIdProperty]
                        .Where(pk => pk.Key.StartsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == nameProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[nameProperty]
                        .Where(pk => pk.Key.StartsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == classNameProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[classNameProperty]
                        .Where(pk => pk.Key.StartsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == helpTextProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[helpTextProperty]
                        .Where(pk => pk.Key.StartsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }else if (additionalProperty.attribute == valuePatternProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[valuePatternProperty]
                        .Where(pk => pk.Key.StartsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                
            }
            else if (additionalProperty.type == "endsWith")
            {
                if (additionalProperty.attribute == automationIdProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[automationIdProperty]
                        .Where(pk => pk.Key.EndsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == nameProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[nameProperty]
                        .Where(pk => pk.Key.EndsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == classNameProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[classNameProperty]
                        .Where(pk => pk.Key.EndsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == helpTextProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[helpTextProperty]
                        .Where(pk => pk.Key.EndsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }else if (additionalProperty.attribute == valuePatternProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[valuePatternProperty]
                        .Where(pk => pk.Key.EndsWith(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                
                
            }
            else if (additionalProperty.type == "~")
            {
                // The "~" type matches values that contain the searched text anywhere.
                if (additionalProperty.attribute == automationIdProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[automationIdProperty]
                        .Where(pk => pk.Key.Contains(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == nameProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[nameProperty]
                        .Where(pk => pk.Key.Contains(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == classNameProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[classNameProperty]
                        .Where(pk => pk.Key.Contains(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
                else if (additionalProperty.attribute == helpTextProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[helpTextProperty]
                        .Where(pk => pk.Key.Contains(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }else if (additionalProperty.attribute == valuePatternProperty)
                {
                    matchedValueList = propertyToElementTreeCacheMap[valuePatternProperty]
                        .Where(pk => pk.Key.Contains(additionalProperty.value))
                        .Select(pk => pk.Value).ToList();
                }
            }
            
            // The lists are concatenated in the order of the dictionary's keys. A node whose value
            // matches appears once per matching value it has.
            foreach (var innerList in matchedValueList)
            {
                matchedElementTrees.AddRange(innerList);
            }

            return matchedElementTrees;
        }
        
        
    }
}

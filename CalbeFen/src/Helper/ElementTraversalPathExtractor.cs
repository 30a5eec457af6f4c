/*
 * Records where a UI Automation element sits under a window and finds it again later. GetPath and
 * GetFindFirstTraversalPath climb from an element with the tree walker and turn each ancestor into
 * a TraversedElement with its name, automation id, control type and zero-based index among its
 * parent's children. They link these nodes outermost first into one chain and serialize it as
 * JSON. FindElementByTraversal replays such a chain from the window's root element child by child,
 * while FindElementByFindFirstTraversalPath first searches the whole subtree for the chain's first
 * node by control type, name and automation id and then follows indexes. GetPath caches the
 * window's root element in static fields, which GetFindFirstTraversalPath also reads to know where
 * to stop climbing, so GetPath must have run for the current window first.
 */
using CalbeFen.Helper.TraversalPathElementMatchStrategy;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using UIAutomationClient;
using CalbeFen.Observer;

namespace CalbeFen.Helper;

public class ElementTraversalPathExtractor
{
    /// <summary>
    /// UI Automation control type id of a Window, the value FindWindowElementByTraversal looks for.
    /// </summary>
    private const int WINDOW_ELEMENT = 50032;
    /// <summary>
    /// Handle of the window whose root element is held in _traverseRootElement; GetPath reloads
    /// that element whenever the picked window handle differs from this one.
    /// </summary>
    static private nint _cachedHandle = IntPtr.Zero;
    static private IUIAutomationElement _traverseRootElement = null;
    /// <summary>
    /// One node of a recorded path; ChildElement points one level deeper toward the target, so a
    /// path is a singly linked chain that starts at the outermost recorded ancestor.
    /// </summary>
    public class TraversedElement
    {
        public string Name;
        public int ControlType;
        public string AutomationId;
        public int Index;
        public TraversedElement ChildElement;
    }

    /// <summary>
    /// Returns null when the request has no traversal path, when the walk does not match every
    /// node, or when the match strategy rejects the element found.
    /// </summary>
    public static IUIAutomationElement FindElementByTraversal(CalbeFen.Contract.Request request, IntPtr windowHandle)
    {
        IUIAutomationElement currentElement = null;
        string traversalPath = request.traversal_path;
        if (string.IsNullOrEmpty(traversalPath))
        {
            return currentElement;
        }

        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            TraversedElement rootElement = JsonConvert.DeserializeObject<TraversedElement>(traversalPath);
            TraversedElement startTraversalPath = rootElement;

            // Starts at 1 and gains one per node, then loses one per matched step below, so it
            // returns to 1 only if every node matched: a 3-node path gives 4, and three matches
            // bring it back to 1.
            int depth = 1;

            while (startTraversalPath != null)
            {
                depth++;
                startTraversalPath = startTraversalPath.ChildElement;
            }
            // The first node is looked up among the children of this root element, so the root
            // itself is never part of the path.
            IUIAutomationElement traversedElement = AutomationUtil.GetRootElement(windowHandle);

            List<IUIAutomationCondition> conditions = new List<IUIAutomationCondition>();
            // Created once and reused for the FindAll at every level of the walk.
            IUIAutomationCondition condition =
                AutomationUtil.GetAutomation().CreateAndConditionFromArray(conditions.ToArray());

            while (traversedElement != null && rootElement != null)
            {
                var children = traversedElement.FindAll(TreeScope.TreeScope_Children, condition);
                // An index past the end of the current children ends the walk early, leaving depth
                // above 1 so the result is dropped below.
                if (children == null || rootElement.Index >= children.Length)
                {
                    break;
                }

                traversedElement = children.GetElement(rootElement.Index);
                // A control type that differs from the recorded one also ends the walk, and the
                // mismatched element is not stored in currentElement.
                if (!traversedElement.CurrentControlType.Equals(rootElement.ControlType))
                {
                    break;
                }

                depth--;

                currentElement = traversedElement;

                // Traversing till child
                rootElement = rootElement.ChildElement;
            }

            if (depth != 1)
            {
                Logger.Log.Warn("Traversal path depth different from element tree depth. Returning null");
                currentElement = null;
            }

            // Even a fully matched position must pass the request's match strategy, which is given
            // currentElement even when it was set to null just above.
            ElementMatchStrategy strategy =
                ElementMatchStrategy.GetElementMatchStrategy(request);
            if (!strategy.DoesElementMatchRequest(request, currentElement))
            {
                currentElement = null;
            }
        }
        catch (JsonSerializationException e)
        {
            Logger.Log.Error("Error while serializing traversal path.", e);
        }
        catch (COMException e)
        {
            Logger.Log.Error("COMException occurred while gettting elements.", e);
        }
        catch (ArgumentException e)
        {
            Logger.Log.Error("Argument Exception while getting traversal path.", e);
        }
        catch (Exception e)
        {
            Logger.Log.Error("Exception while getting traversal path.", e);
        }
        finally
        {
            // Elapsed time is reported on every exit, including the error paths.
            sw.Stop();
            IPCObserver.Instance.Process(sw.Elapsed, "FindElementByTraversalPath");
        }
        return currentElement;
    }

    /// <summary>
    /// Find element using find first traversal path using control type, automation id and name.
    /// It uses FindFirst subtree
    /// </summary>
    public static IUIAutomationElement FindElementByFindFirstTraversalPath(CalbeFen.Contract.Request request, IntPtr windowHandle)
    {
        if (string.IsNullOrEmpty(request.find_first_traversal_path))
        {
            return null;
        }

        TraversedElement rootElement;
        try
        {
            rootElement = JsonConvert.DeserializeObject<TraversedElement>(request.find_first_traversal_path);
        }
        catch (JsonSerializationException e)
        {
            Logger.Log.Error("Error while deserializing traversal path for find first traversal path.", e);
            return null;
        }

        // The first node's name and automation id are both search conditions in
        // TraverseAndFindElement, so a path whose first node lacks either is refused here.
        if (string.IsNullOrEmpty(rootElement?.Name) || string.IsNullOrEmpty(rootElement.AutomationId))
        {
            Logger.Log.Debug("Couldn't find element using find first traversal path since name or automation id is empty for root element.");
            return null;
        }

        var automation = AutomationUtil.GetAutomation();
        var root = AutomationUtil.GetRootElement(windowHandle);
        if (root == null)
        {
            Logger.Log.Debug("Couldn't find element using find first traversal path since automation element not found.");
            return null;
        }

        try
        {
            return TraverseAndFindElement(automation, root, rootElement);
        }
        catch (COMException e)
        {
            Logger.Log.Error("COMException occurred while traversing the tree for find first traversal path", e);
        }
        catch (ArgumentException e)
        {
            Logger.Log.Error("Argument Exception while traversing the tree for find first traversal path", e);
        }
        catch (Exception e)
        {
            Logger.Log.Error("Unexpected exception occurred while traversing the tree for find first traversal path", e);
        }

        return null;
    }

    /// <summary>
    /// Finds the first element in the window's subtree, the root included, that matches the first
    /// node's control type, name and automation id, then follows each ChildElement's Index through
    /// direct children.
    /// </summary>
    private static IUIAutomationElement TraverseAndFindElement(IUIAutomation automation, IUIAutomationElement root, TraversedElement rootElement)
    {
        var depth = CalculateDepth(rootElement);
        int actualDepth = 0;
        Stopwatch sw = Stopwatch.StartNew();
        var conditions = CreateConditions(automation, rootElement);
        var currentElement = root.FindFirst(TreeScope.TreeScope_Subtree, automation.CreateAndConditionFromArray(conditions));

        while (currentElement != null && rootElement?.ChildElement != null)
        {
            if (currentElement.CurrentControlType != rootElement.ControlType)
            {
                Logger.Log.DebugFormat($"Control type didn't match while traversing the find first traversal path, Expected: {rootElement.ControlType}, Found: {currentElement.CurrentControlType}");
                return null;
            }

            // Children are fetched with a true condition, so the index counts every child, the
            // same way GetIndexOfElementRelativeToLeftSiblings counts when the path is recorded.
            var children = currentElement.FindAll(TreeScope.TreeScope_Children, automation.CreateTrueCondition());
            if (children == null || rootElement.ChildElement.Index >= children.Length)
            {
                Logger.Log.DebugFormat($"Child index didn't match while traversing the find first traversal path, Index: {rootElement.ChildElement.Index}, Children Count: {children?.Length ?? 0}");
                return null;
            }
            // For a 3-node path, depth is 3, and two successful steps give actualDepth 2, which
            // equals depth - 1 in the check below.
            actualDepth++;
            currentElement = children.GetElement(rootElement.ChildElement.Index);
            rootElement = rootElement.ChildElement;
        }
        // Time is reported only when the loop ends normally; the early returns inside the loop
        // skip it.
        sw.Stop();
        IPCObserver.Instance.Process(sw.Elapsed, "FindFirstTraversalPath");
        // Also rejects a path of more than one node whose first node was not found, because the
        // loop then never runs and actualDepth stays 0.
        if (actualDepth != depth - 1)
        {
            Logger.Log.DebugFormat($"Traversed depth is not equal to captured depth for find first traversal path, Expected: {depth}, Actual: {actualDepth}");
            return null;
        }
        // The loop checks the control type only of nodes that have a child, so the last node's is
        // checked here.
        if (currentElement != null && currentElement.CurrentControlType != rootElement.ControlType)
        {
            Logger.Log.DebugFormat($"Control type didn't match while traversing the find first traversal path, Expected: {rootElement.ControlType}, Found: {currentElement.CurrentControlType}");
            return null;
        }
        return currentElement;
    }

    /// <summary>
    /// Counts the nodes in the chain: null gives 0 and a lone node gives 1.
    /// </summary>
    private static int CalculateDepth(TraversedElement element)
    {
        int depth = 0;
        while (element != null)
        {
            depth++;
            element = element.ChildElement;
        }
        return depth;
    }

    /// <summary>
    /// The caller combines these three conditions with AND, so an element must match all of them.
    /// </summary>
    private static IUIAutomationCondition[] CreateConditions(IUIAutomation automation, TraversedElement rootElement)
    {
        return new[]
        {
        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, rootElement.ControlType),
        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NamePropertyId, rootElement.Name),
        automation.CreatePropertyCondition(UIA_PropertyIds.UIA_AutomationIdPropertyId, rootElement.AutomationId)
    };
    }

    /// <summary>
    /// Collects the element properties from target element to the root, converts it to a JSON string
    /// </summary>
    /// <returns>JSON string</returns>
    public static string GetFindFirstTraversalPath(IUIAutomationElement element)
    {
        // Unlike GetPath, the chain starts at the nearest element, the target itself included,
        // that has both an automation id and a name, so FindFirst can locate it directly.
        try
        {
            var treeWalker = AutomationUtil.GetWalker();

            // Collect elements
            var traversedElements = CollectElementsFromChildToRoot(element, treeWalker);
            // The list is empty only when the element passed in is null.
            if (traversedElements.Count == 0)
            {
                return string.Empty;
            }

            // Create linked traversed elements
            var rootTraversedElement = CreateRootToChildElement(traversedElements);

            // Serialize and validate JSON
            string jsonTraversedElement = JsonConvert.SerializeObject(rootTraversedElement, Formatting.None);
            return IsValidJson(jsonTraversedElement) ? jsonTraversedElement : string.Empty;
        }
        catch (COMException comEx)
        {
            Logger.Log.Error("COMException encountered while getting element path. Exception - {0}", comEx);
        }
        catch (Exception ex)
        {
            Logger.Log.Error("Unexpected exception encountered while getting element path. Exception - {0}", ex);
        }
        return string.Empty;
    }

    /// <summary>
    /// Climbs until an element has both an automation id and a name, or until it reaches
    /// _traverseRootElement, and adds the element it stopped on as well. If the first element lacks
    /// either value while _traverseRootElement is still null, the comparison throws and the caller
    /// returns an empty string.
    /// </summary>
    private static List<TraversedElement> CollectElementsFromChildToRoot(IUIAutomationElement element, IUIAutomationTreeWalker treeWalker)
    {
        var traversedElements = new List<TraversedElement>();
        while (element != null && (string.IsNullOrEmpty(element.CurrentAutomationId) || string.IsNullOrEmpty(element.CurrentName)))
        {
            // CompareRuntimeIds returns 1 when the two runtime ids are the same.
            if (AutomationUtil.GetAutomation().CompareRuntimeIds(element.GetRuntimeId(), _traverseRootElement.GetRuntimeId()) == 1)
                break;
            traversedElements.Add(GetTraversedElement(element));
            element = treeWalker.GetParentElement(element);
        }

        if (element != null)
        {
            traversedElements.Add(GetTraversedElement(element));
        }

        // The elements were collected target first, so reversing the list puts the outermost node
        // first.
        traversedElements.Reverse();
        return traversedElements;
    }

    /// <summary>
    /// Needs at least one element. It links each entry to the next, so the first entry becomes the
    /// head of the chain.
    /// </summary>
    private static TraversedElement CreateRootToChildElement(List<TraversedElement> traversedElements)
    {
        var rootElement = traversedElements[0];
        var currentElement = rootElement;

        for (int i = 1; i < traversedElements.Count; i++)
        {
            currentElement.ChildElement = traversedElements[i];
            currentElement = currentElement.ChildElement;
        }

        return rootElement;
    }

    /// <summary>
    /// Rejects any text in which a '&lt;' is followed later on the same line by a '&gt;'; for
    /// example, a name such as "Save &lt;Ctrl+S&gt;" makes the caller return an empty string.
    /// </summary>
    private static bool IsValidJson(string json)
    {
        var regex = new Regex("<.*?>", RegexOptions.Compiled);
        return !regex.IsMatch(json);
    }

    /// <summary>
    /// Collects the element properties from target element to the root, converts it to a JSON string
    /// </summary>
    /// <returns>JSON string</returns>
    public static string GetPath(IUIAutomationElement element)
    {
        var traversedElements = new List<TraversedElement>();
        var currentTraversedElement = new TraversedElement();
        try
        {
            // The root element is reloaded only when the picked window changes, so repeated calls
            // for the same window reuse it.
            if (_cachedHandle == IntPtr.Zero || _cachedHandle != CommonUtil.PickedElementWindowHandle)
            {
                _traverseRootElement = AutomationUtil.GetRootElement(CommonUtil.PickedElementWindowHandle);
                _cachedHandle = CommonUtil.PickedElementWindowHandle;
            }
            var treeWalker = AutomationUtil.GetWalker();
            // Climbs until the cached root, which is left out, or until the walker has no parent;
            // every element on the way becomes a node.
            while (element != null)
            {
                if (AutomationUtil.GetAutomation().CompareRuntimeIds(element.GetRuntimeId(), _traverseRootElement.GetRuntimeId()) == 1)
                    break;
                traversedElements.Add(GetTraversedElement(element));
                element = treeWalker.GetParentElement(element);
            }
            // With no nodes, the default TraversedElement is serialized, so the result is a JSON
            // object with null strings and zero numbers rather than an empty string.
            if (traversedElements != null && traversedElements.Count > 0)
            {
                traversedElements.Reverse();
                currentTraversedElement = traversedElements[0];
                if (traversedElements.Count > 1)
                {
                    var innerTraversalElement = currentTraversedElement;
                    for (var i = 1; i < traversedElements.Count; i++)
                    {
                        innerTraversalElement.ChildElement = traversedElements[i];
                        innerTraversalElement = innerTraversalElement.ChildElement;
                    }
                }
            }
        }

        catch (COMException comEx)
        {
            // After a COMException during the climb, the unlinked default node is the one
            // serialized; any other exception propagates to the caller.
            Logger.Log.Error("COMException encountered while getting element path. Exception - {0}", comEx);
        }
        string jsonTraversedElement = JsonConvert.SerializeObject(currentTraversedElement, Formatting.None);
        var regex = new Regex("<.*?>");

        // Uses the same angle-bracket filter as IsValidJson.
        if (regex.IsMatch(jsonTraversedElement))
        {
            return string.Empty;
        }
        return jsonTraversedElement;
    }

    private static TraversedElement GetTraversedElement(IUIAutomationElement element)
    {
        TraversedElement traversedElement = new TraversedElement()
        {
            Name = element.CurrentName,
            AutomationId = element.CurrentAutomationId,
            ControlType = element.CurrentControlType
        };
        // Index is stored zero-based, because the sibling helper returns a 1-based position; that
        // helper returns 0 when there is no parent, which gives -1 here.
        traversedElement.Index = GetIndexOfElementRelativeToLeftSiblings(element) - 1;
        return traversedElement;
    }

    /// <summary>
    /// Counts from 1 across the parent's children until one compares equal to the element, so the
    /// third child gives 3. If no child matches, the result is the child count plus one, and a null
    /// element or one without a parent gives 0.
    /// </summary>
    public static int GetIndexOfElementRelativeToLeftSiblings(IUIAutomationElement element, CancellationToken token = default)
    {
        if (element == null) return 0;
        var treeWalker = AutomationUtil.GetWalker();
        var uiAutomation = AutomationUtil.GetAutomation();
        IUIAutomationElement? parentElem = treeWalker.GetParentElement(element);
        if (parentElem == null) return 0;
        var children = parentElem.FindAll(TreeScope.TreeScope_Children, AutomationUtil.GetAutomation().CreateTrueCondition());
        int count = 1;
        for (int child = 0; child < children.Length; child++)
        {
            if (uiAutomation.CompareElements(element, children.GetElement(child)) == 1)
            {
                break;
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// Flattens the chain and reverses it so the target comes first, then returns the Window node
    /// nearest the target. The result is null when there is no such node, when the path is empty,
    /// or on any exception.
    /// </summary>
    public static TraversedElement FindWindowElementByTraversal(CalbeFen.Contract.Request request, IntPtr winHandle)
    {
        if (string.IsNullOrEmpty(request.traversal_path))
            return null;

        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            TraversedElement root = JsonConvert.DeserializeObject<TraversedElement>(request.traversal_path);

            List<TraversedElement> list = new List<TraversedElement>();
            while (root != null)
            {
                list.Add(root);
                root = root.ChildElement;
            }
            list.Reverse();
            return list.FirstOrDefault(e => e.ControlType == WINDOW_ELEMENT);
        }
        catch (Exception ex)
        {
            Logger.Log.Error("Error while processing traversal path.", ex);
            return null;
        }
        finally
        {
            sw.Stop();
            IPCObserver.Instance.Process(sw.Elapsed, "FindWindowElementByTraversal");
        }
    }
}

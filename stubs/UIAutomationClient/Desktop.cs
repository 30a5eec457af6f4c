// Stand-in for the Windows desktop as UI Automation sees it. The desktop is read from the file
// named by the environment variable STANDIN_DESKTOP, which the Win32 stand-in (stubs/Win32) reads
// too. One record a line, fields separated by '|', '#' starts a comment:
//   D|dpi                                                     monitor DPI (the C side only)
//   F|hwnd                                                    foreground window (the C side only)
//   W|hwnd|parent|pid|left|top|right|bottom|visible|showCmd|class|title
//   E|depth|Key=Value|...                                     element of the last window
// pid "self" is the reading process. A window is the root element of its tree (control type
// Window, its title, class, handle, process and rectangle); depth 1 is a child of that root and
// depth 0 adds properties to the root itself. A window with a parent hangs under its parent's
// root, a window without one under the desktop. Keys are property names (Name, AutomationId,
// ClassName, ControlType, LocalizedControlType, FrameworkId, HelpText, AriaRole, IsEnabled,
// IsOffscreen, Rect=left,top,right,bottom, NativeWindowHandle, ProcessId, Value, Culture, ...)
// or numeric UI Automation property ids.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UIAutomationClient
{
    internal class Node
    {
        public readonly Dictionary<int, object> Properties = new Dictionary<int, object>();
        public readonly List<Node> Children = new List<Node>();
        public Node Parent;
        public int[] RuntimeId;

        public object Get(int id) =>
            id == UIA_PropertyIds.UIA_RuntimeIdPropertyId ? RuntimeId.Clone() : Properties.TryGetValue(id, out var value) ? value : Desktop.Default(id);

        public int Hwnd => Convert.ToInt32(Get(UIA_PropertyIds.UIA_NativeWindowHandlePropertyId));

        public tagRECT Rect
        {
            get
            {
                var r = (double[])Get(UIA_PropertyIds.UIA_BoundingRectanglePropertyId);
                return new tagRECT { left = (int)r[0], top = (int)r[1], right = (int)(r[0] + r[2]), bottom = (int)(r[1] + r[3]) };
            }
        }

        public Node Add(Node child)
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }

        public IEnumerable<Node> Descendants() => Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
    }

    internal static class Desktop
    {
        private static readonly Dictionary<string, int> Names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "RuntimeId", 30000 }, { "Rect", 30001 }, { "BoundingRectangle", 30001 }, { "ProcessId", 30002 },
            { "ControlType", 30003 }, { "LocalizedControlType", 30004 }, { "Name", 30005 }, { "IsEnabled", 30010 },
            { "AutomationId", 30011 }, { "ClassName", 30012 }, { "HelpText", 30013 }, { "Culture", 30015 },
            { "IsControlElement", 30016 }, { "IsContentElement", 30017 }, { "NativeWindowHandle", 30020 },
            { "IsOffscreen", 30022 }, { "FrameworkId", 30024 }, { "Value", 30045 }, { "LegacyState", 30096 },
            { "AriaRole", 30101 }
        };

        private static readonly int[] Integers = { 30002, 30003, 30015, 30020, 30096 };
        private static readonly int[] Booleans = { 30010, 30016, 30017, 30022 };

        /// <summary>
        /// What an element answers for a property the file does not give it.
        /// </summary>
        public static object Default(int id)
        {
            if (Integers.Contains(id)) return 0;
            if (id == UIA_PropertyIds.UIA_IsOffscreenPropertyId) return false;
            if (Booleans.Contains(id)) return true;
            if (id == UIA_PropertyIds.UIA_BoundingRectanglePropertyId) return new double[4];
            return Names.ContainsValue(id) ? "" : null;
        }

        public static object Parse(int id, string text)
        {
            if (id == UIA_PropertyIds.UIA_BoundingRectanglePropertyId)
            {
                var r = text.Split(',').Select(double.Parse).ToArray();
                return new[] { r[0], r[1], r[2] - r[0], r[3] - r[1] };
            }
            if (Integers.Contains(id)) return text == "self" ? Process.GetCurrentProcess().Id : int.Parse(text);
            if (Booleans.Contains(id) || text == "true" || text == "false") return text == "true" || text == "1";
            return Names.ContainsValue(id) || !int.TryParse(text, out var number) ? (object)text : number;
        }

        public static int PropertyId(string key) => Names.TryGetValue(key, out var id) ? id : int.Parse(key);

        /// <summary>
        /// Reads the file named by STANDIN_DESKTOP into a tree under the desktop's root element; no
        /// file gives a desktop with no windows.
        /// </summary>
        public static Node Load()
        {
            var root = new Node { RuntimeId = new[] { 42, 0 } };
            root.Properties[30003] = 50033;
            root.Properties[30005] = "Desktop";
            root.Properties[30012] = "#32769";
            var path = Environment.GetEnvironmentVariable("STANDIN_DESKTOP");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return root;

            var windows = new Dictionary<int, Node>();
            var parents = new List<KeyValuePair<Node, int>>();
            var levels = new List<Node>();
            int sequence = 0;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                var f = line.Split('|');
                if (f[0] == "W")
                {
                    var window = new Node();
                    int hwnd = int.Parse(f[1]);
                    window.RuntimeId = new[] { 42, hwnd };
                    window.Properties[30020] = hwnd;
                    window.Properties[30002] = Parse(30002, f[3]);
                    window.Properties[30001] = Parse(30001, string.Join(",", f, 4, 4));
                    window.Properties[30022] = f[8] == "0";
                    window.Properties[30003] = 50032;
                    window.Properties[30012] = f[10];
                    window.Properties[30005] = f[11];
                    windows[hwnd] = window;
                    parents.Add(new KeyValuePair<Node, int>(window, int.Parse(f[2])));
                    levels = new List<Node> { window };
                }
                else if (f[0] == "E")
                {
                    int depth = int.Parse(f[1]);
                    var element = depth == 0 ? levels[0] : levels[depth - 1].Add(new Node());
                    if (depth > 0)
                    {
                        element.RuntimeId = new[] { 42, levels[0].Hwnd, ++sequence };
                        element.Properties[30002] = levels[0].Get(30002);
                        levels.RemoveRange(depth, levels.Count - depth);
                        levels.Add(element);
                    }
                    foreach (var pair in f.Skip(2).Select(p => p.Split(new[] { '=' }, 2)))
                    {
                        int id = PropertyId(pair[0]);
                        element.Properties[id] = Parse(id, pair[1]);
                    }
                }
            }
            foreach (var pair in parents)
                (windows.TryGetValue(pair.Value, out var parent) ? parent : root).Add(pair.Key);
            return root;
        }
    }

    internal abstract class Condition : IUIAutomationCondition
    {
        public abstract bool Matches(Node node);
    }

    internal class TrueCondition : Condition
    {
        public override bool Matches(Node node) => true;
    }

    internal class PropertyCondition : Condition
    {
        private readonly int _id;
        private readonly object _value;

        public PropertyCondition(int id, object value)
        {
            _id = id;
            _value = value;
        }

        public override bool Matches(Node node) => Same(node.Get(_id), _value);

        /// <summary>
        /// Values compare as UI Automation compares variants: numbers, handles and booleans by value,
        /// arrays item by item (a rectangle as left, top, width, height), strings exactly.
        /// </summary>
        public static bool Same(object a, object b)
        {
            if (b is tagRECT r) b = new double[] { r.left, r.top, r.right - r.left, r.bottom - r.top };
            if (a == null || b == null) return a == b;
            if (a is Array x && b is Array y) return x.Cast<object>().SequenceEqual(y.Cast<object>(), new Comparer());
            if (a is string || b is string) return Equals(a.ToString(), b.ToString());
            return Number(a) == Number(b);
        }

        private static double Number(object value) =>
            value is IntPtr p ? p.ToInt64() : value is bool flag ? (flag ? 1 : 0) : Convert.ToDouble(value);

        private class Comparer : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => Same(a, b);
            public int GetHashCode(object value) => 0;
        }
    }

    /// <summary>
    /// Empty slots of the array are left out; an AND of none matches everything.
    /// </summary>
    internal class AndCondition : Condition
    {
        private readonly Condition[] _conditions;
        public AndCondition(Array conditions) => _conditions = conditions.OfType<Condition>().ToArray();
        public override bool Matches(Node node) => _conditions.All(c => c.Matches(node));
    }

    internal class OrCondition : Condition
    {
        private readonly Condition[] _conditions;
        public OrCondition(Array conditions) => _conditions = conditions.OfType<Condition>().ToArray();
        public override bool Matches(Node node) => _conditions.Any(c => c.Matches(node));
    }

    internal class LegacyIAccessiblePattern : IUIAutomationLegacyIAccessiblePattern
    {
        private readonly Node _node;
        public LegacyIAccessiblePattern(Node node) => _node = node;
        public uint CurrentState => Convert.ToUInt32(_node.Get(30096));
    }

    internal class CacheRequest : IUIAutomationCacheRequest
    {
        public readonly List<int> Properties = new List<int>();
        public void AddProperty(int propertyId) => Properties.Add(propertyId);
    }

    internal class ElementArray : IUIAutomationElementArray
    {
        private readonly List<IUIAutomationElement> _elements;
        public ElementArray(IEnumerable<IUIAutomationElement> elements) => _elements = elements.ToList();
        public int Length => _elements.Count;
        public IUIAutomationElement GetElement(int index) => _elements[index];
    }

    internal class Element : IUIAutomationElement
    {
        public readonly Node Node;
        private readonly bool _cached;

        public Element(Node node, bool cached = false)
        {
            Node = node;
            _cached = cached;
        }

        public static Element Of(Node node, bool cached = false) => node == null ? null : new Element(node, cached);

        public string CurrentName => (string)Node.Get(30005);
        public string CurrentAutomationId => (string)Node.Get(30011);
        public string CurrentClassName => (string)Node.Get(30012);
        public int CurrentControlType => (int)Node.Get(30003);
        public string CurrentLocalizedControlType => (string)Node.Get(30004);
        public string CurrentFrameworkId => (string)Node.Get(30024);
        public string CurrentHelpText => (string)Node.Get(30013);
        public string CurrentAriaRole => (string)Node.Get(30101);
        public int CurrentIsEnabled => (bool)Node.Get(30010) ? 1 : 0;
        public int CurrentIsOffscreen => (bool)Node.Get(30022) ? 1 : 0;
        public int CurrentCulture => (int)Node.Get(30015);
        public tagRECT CurrentBoundingRectangle => Node.Rect;
        public tagRECT CachedBoundingRectangle => Cached(() => Node.Rect);

        public Array GetRuntimeId() => (int[])Node.RuntimeId.Clone();

        public object GetCurrentPropertyValue(int propertyId) => Node.Get(propertyId);

        public object GetCachedPropertyValue(int propertyId) => Cached(() => GetCurrentPropertyValue(propertyId));

        /// <summary>
        /// The legacy IAccessible pattern (10018) is there for elements whose state the file gives.
        /// </summary>
        public object GetCurrentPattern(int patternId) =>
            patternId == 10018 && Node.Properties.ContainsKey(30096) ? new LegacyIAccessiblePattern(Node) : null;

        /// <summary>
        /// Only elements that came from a cache request hold cached values; they equal the current
        /// ones.
        /// </summary>
        private T Cached<T>(Func<T> read)
        {
            if (!_cached) throw new COMException("The requested property is not cached.", unchecked((int)0x80070057));
            return read();
        }

        public IUIAutomationElement FindFirst(TreeScope scope, IUIAutomationCondition condition) =>
            InScope(scope).Where(((Condition)condition).Matches).Select(n => new Element(n)).FirstOrDefault();

        public IUIAutomationElementArray FindAll(TreeScope scope, IUIAutomationCondition condition) =>
            new ElementArray(InScope(scope).Where(((Condition)condition).Matches).Select(n => new Element(n)));

        /// <summary>
        /// The cache request is ignored here and in the walker's BuildCache methods, so every
        /// property reads as cached. UI Automation caches only the properties added to the request.
        /// </summary>
        public IUIAutomationElementArray FindAllBuildCache(TreeScope scope, IUIAutomationCondition condition, IUIAutomationCacheRequest cacheRequest) =>
            new ElementArray(InScope(scope).Where(((Condition)condition).Matches).Select(n => new Element(n, true)));

        private IEnumerable<Node> InScope(TreeScope scope)
        {
            if ((scope & TreeScope.TreeScope_Element) != 0) yield return Node;
            var below = (scope & TreeScope.TreeScope_Descendants) != 0 ? Node.Descendants()
                : (scope & TreeScope.TreeScope_Children) != 0 ? Node.Children : Enumerable.Empty<Node>();
            foreach (var node in below) yield return node;
        }
    }

    /// <summary>
    /// Walks the elements that meet its condition; those that do not are skipped and their
    /// children take their place.
    /// </summary>
    internal class TreeWalker : IUIAutomationTreeWalker
    {
        private readonly Condition _condition;
        public TreeWalker(IUIAutomationCondition condition) => _condition = (Condition)condition;

        private static Node NodeOf(IUIAutomationElement element) => ((Element)element).Node;

        private static IUIAutomationElement Cached(IUIAutomationElement element) =>
            element == null ? null : new Element(NodeOf(element), true);

        public IUIAutomationElement GetParentElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest) => Cached(GetParentElement(element));
        public IUIAutomationElement GetFirstChildElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest) => Cached(GetFirstChildElement(element));
        public IUIAutomationElement GetNextSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest) => Cached(GetNextSiblingElement(element));
        public IUIAutomationElement GetPreviousSiblingElementBuildCache(IUIAutomationElement element, IUIAutomationCacheRequest cacheRequest) => Cached(GetPreviousSiblingElement(element));

        public IUIAutomationElement GetParentElement(IUIAutomationElement element)
        {
            var node = NodeOf(element).Parent;
            while (node != null && node.Parent != null && !_condition.Matches(node)) node = node.Parent;
            return Element.Of(node);
        }

        public IUIAutomationElement GetFirstChildElement(IUIAutomationElement element) => Element.Of(First(NodeOf(element).Children));

        public IUIAutomationElement GetNextSiblingElement(IUIAutomationElement element) => Element.Of(Beside(NodeOf(element), 1));

        public IUIAutomationElement GetPreviousSiblingElement(IUIAutomationElement element) => Element.Of(Beside(NodeOf(element), -1));

        private Node First(IEnumerable<Node> nodes)
        {
            foreach (var node in nodes)
            {
                var found = _condition.Matches(node) ? node : First(node.Children);
                if (found != null) return found;
            }
            return null;
        }

        private Node Beside(Node node, int step)
        {
            while (node.Parent != null)
            {
                var siblings = node.Parent.Children;
                var rest = step > 0 ? siblings.Skip(siblings.IndexOf(node) + 1)
                    : siblings.Take(siblings.IndexOf(node)).Reverse();
                var found = step > 0 ? First(rest) : rest.Select(Last).FirstOrDefault(n => n != null);
                if (found != null || node.Parent.Parent == null || _condition.Matches(node.Parent)) return found;
                node = node.Parent;
            }
            return null;
        }

        private Node Last(Node node)
        {
            if (_condition.Matches(node)) return node;
            return node.Children.AsEnumerable().Reverse().Select(Last).FirstOrDefault(n => n != null);
        }
    }

    /// <summary>
    /// The automation object over the stand-in desktop, read when it is created.
    /// </summary>
    public class CUIAutomation : IUIAutomation
    {
        private readonly Node _root = Desktop.Load();

        public IUIAutomationTreeWalker ControlViewWalker =>
            new TreeWalker(CreatePropertyCondition(UIA_PropertyIds.UIA_IsControlElementPropertyId, true));

        public IUIAutomationElement GetRootElement() => new Element(_root);

        public IUIAutomationElement ElementFromHandle(IntPtr hwnd)
        {
            var node = _root.Descendants().FirstOrDefault(n => n.Hwnd == hwnd.ToInt32() && hwnd != IntPtr.Zero);
            if (node == null) throw new COMException("No element for the window handle.", unchecked((int)0x80070057));
            return new Element(node);
        }

        public IUIAutomationCondition CreateTrueCondition() => new TrueCondition();
        public IUIAutomationCondition CreatePropertyCondition(int propertyId, object value) => new PropertyCondition(propertyId, value);
        public IUIAutomationCondition CreateAndConditionFromArray(Array conditions) => new AndCondition(conditions);
        public IUIAutomationCondition CreateOrConditionFromArray(Array conditions) => new OrCondition(conditions);
        public IUIAutomationTreeWalker CreateTreeWalker(IUIAutomationCondition condition) => new TreeWalker(condition);
        public IUIAutomationCacheRequest CreateCacheRequest() => new CacheRequest();

        public int CompareElements(IUIAutomationElement el1, IUIAutomationElement el2) =>
            ((Element)el1).Node == ((Element)el2).Node ? 1 : 0;

        public int CompareRuntimeIds(Array runtimeId1, Array runtimeId2) =>
            runtimeId1.Cast<int>().SequenceEqual(runtimeId2.Cast<int>()) ? 1 : 0;

        private readonly List<Tuple<int, Node, TreeScope, IUIAutomationEventHandler>> _automationHandlers = new List<Tuple<int, Node, TreeScope, IUIAutomationEventHandler>>();
        private readonly List<Tuple<Node, TreeScope, IUIAutomationStructureChangedEventHandler>> _structureHandlers = new List<Tuple<Node, TreeScope, IUIAutomationStructureChangedEventHandler>>();

        public void AddAutomationEventHandler(int eventId, IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationEventHandler handler) =>
            _automationHandlers.Add(Tuple.Create(eventId, ((Element)element).Node, scope, handler));

        public void RemoveAutomationEventHandler(int eventId, IUIAutomationElement element, IUIAutomationEventHandler handler) =>
            _automationHandlers.RemoveAll(h => h.Item1 == eventId && h.Item2 == ((Element)element).Node && h.Item4 == handler);

        public void AddStructureChangedEventHandler(IUIAutomationElement element, TreeScope scope, IUIAutomationCacheRequest cacheRequest, IUIAutomationStructureChangedEventHandler handler) =>
            _structureHandlers.Add(Tuple.Create(((Element)element).Node, scope, handler));

        public void RemoveStructureChangedEventHandler(IUIAutomationElement element, IUIAutomationStructureChangedEventHandler handler) =>
            _structureHandlers.RemoveAll(h => h.Item1 == ((Element)element).Node && h.Item3 == handler);

        private static bool InScope(Node registered, TreeScope scope, Node sender) =>
            sender == registered ? (scope & TreeScope.TreeScope_Element) != 0
            : sender.Parent == registered ? (scope & (TreeScope.TreeScope_Children | TreeScope.TreeScope_Descendants)) != 0
            : registered.Descendants().Contains(sender) && (scope & TreeScope.TreeScope_Descendants) != 0;

        /// <summary>
        /// Raised only by a test's own call: hands the change (with the runtime id of the child
        /// added or removed) to the structure-changed handlers registered over the sender.
        /// </summary>
        public void RaiseStructureChangedEvent(IUIAutomationElement sender, StructureChangeType changeType, Array runtimeId)
        {
            var node = ((Element)sender).Node;
            foreach (var handler in _structureHandlers.Where(h => InScope(h.Item1, h.Item2, node)).ToList())
                handler.Item3.HandleStructureChangedEvent(new Element(node, true), changeType, runtimeId);
        }

        /// <summary>
        /// Raised only by a test's own call: hands the event to the handlers registered for its id
        /// over the sender.
        /// </summary>
        public void RaiseAutomationEvent(int eventId, IUIAutomationElement sender)
        {
            var node = ((Element)sender).Node;
            foreach (var handler in _automationHandlers.Where(h => h.Item1 == eventId && InScope(h.Item2, h.Item3, node)).ToList())
                handler.Item4.HandleAutomationEvent(new Element(node, true), eventId);
        }
    }
}

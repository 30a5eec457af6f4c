// Stand-in for the Java Access Bridge interop library (WindowsAccessBridgeInterop) and the running
// Java applications it reaches. new AccessBridge() reads the Java windows from the file named by
// the environment variable STANDIN_JAVA. One record a line, fields separated by '|', '#' starts a
// comment:
//   J|hwnd|vmid                                                   a Java window
//   N|depth|role|name|description|states|left,top,width,height    a component of the last window
// depth 1 is a child of the window; a component's index in parent is its place among its siblings
// and its children count is the number of components below it. States are comma-separated
// ("enabled,visible,focusable"); a child counts as visible when its states say "visible".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace WindowsAccessBridgeInterop
{
    public struct JavaObject
    {
        public long Value;
    }

    public class JavaObjectHandle : IDisposable
    {
        public JavaObject Handle { get; set; }
        public bool IsNull => Handle.Value == 0;
        public void Dispose() { }
        public static void FlushReleaseQueue() { }
    }

    public class AccessibleContextInfo
    {
        public string name;
        public string description;
        public string role;
        public string role_en_US;
        public string states;
        public int indexInParent;
        public int childrenCount;
        public int x;
        public int y;
        public int width;
        public int height;
    }

    public enum PropertyOptions
    {
        AccessibleContextInfo = 1
    }

    public class PropertyNode
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class PropertyList : List<PropertyNode>
    {
        public void Add(string name, object value) => Add(new PropertyNode { Name = name, Value = value });
    }

    /// <summary>A component of a Java window; the window itself is the root.</summary>
    public class AccessibleNode
    {
        internal long Id;
        internal AccessibleNode Parent;
        internal readonly List<AccessibleNode> Children = new List<AccessibleNode>();
        internal string Role = "", Name = "", Description = "", States = "";
        internal Rectangle Bounds;

        public IEnumerable<AccessibleNode> GetChildren() => Children;

        public PropertyList GetProperties(PropertyOptions options) => new PropertyList
        {
            { "Name", Name }, { "Description", Description }, { "Role", Role }, { "Role_en_US", Role },
            { "States", States }, { "Index in parent", GetIndexInParent() }, { "Children count", Children.Count }
        };

        public Rectangle? GetScreenRectangle() => Bounds;

        public int GetIndexInParent() => Parent?.Children.IndexOf(this) ?? -1;

        internal AccessibleContextInfo Info() => new AccessibleContextInfo
        {
            name = Name, description = Description, role = Role, role_en_US = Role, states = States,
            indexInParent = GetIndexInParent(), childrenCount = Children.Count,
            x = Bounds.X, y = Bounds.Y, width = Bounds.Width, height = Bounds.Height
        };
    }

    public class AccessibleWindow : AccessibleNode
    {
        internal IntPtr Hwnd;
        internal int Vmid;
        public int JvmId => Vmid;
    }

    /// <summary>The bridge's handle-based calls over the same components; a handle's value is the component's id.</summary>
    public class AccessBridgeFunctions
    {
        private readonly AccessBridge _bridge;

        internal AccessBridgeFunctions(AccessBridge bridge)
        {
            _bridge = bridge;
        }

        private AccessibleNode Node(JavaObjectHandle handle) =>
            handle == null || handle.IsNull ? null : _bridge.Nodes.FirstOrDefault(n => n.Id == handle.Handle.Value);

        private static JavaObjectHandle Handle(AccessibleNode node) =>
            new JavaObjectHandle { Handle = new JavaObject { Value = node?.Id ?? 0 } };

        public bool GetAccessibleContextFromHWND(IntPtr window, out int vmid, out JavaObjectHandle context)
        {
            var found = _bridge.CreateAccessibleWindow(window);
            vmid = found?.Vmid ?? 0;
            context = Handle(found);
            return found != null;
        }

        public bool GetAccessibleContextInfo(int vmid, JavaObjectHandle context, out AccessibleContextInfo info)
        {
            info = Node(context)?.Info();
            return info != null;
        }

        public JavaObjectHandle GetAccessibleChildFromContext(int vmid, JavaObjectHandle context, int index) =>
            Handle(Node(context)?.Children.ElementAtOrDefault(index));

        public JavaObjectHandle GetAccessibleParentFromContext(int vmid, JavaObjectHandle context) =>
            Handle(Node(context)?.Parent);

        public int GetVisibleChildrenCount(int vmid, JavaObjectHandle context) =>
            Node(context)?.Children.Count(c => c.States.Split(',').Contains("visible")) ?? 0;
    }

    public class AccessBridge
    {
        internal readonly List<AccessibleNode> Nodes = new List<AccessibleNode>();

        public AccessBridgeFunctions Functions { get; }

        public AccessBridge()
        {
            Functions = new AccessBridgeFunctions(this);
            var path = Environment.GetEnvironmentVariable("STANDIN_JAVA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            var parents = new List<AccessibleNode>();
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
            {
                var f = line.Split('|');
                AccessibleNode node;
                if (f[0] == "J")
                {
                    node = new AccessibleWindow { Hwnd = new IntPtr(int.Parse(f[1])), Vmid = int.Parse(f[2]) };
                    parents.Clear();
                    parents.Add(node);
                }
                else
                {
                    var depth = int.Parse(f[1]);
                    var b = f[6].Split(',').Select(int.Parse).ToArray();
                    node = new AccessibleNode { Role = f[2], Name = f[3], Description = f[4], States = f[5], Bounds = new Rectangle(b[0], b[1], b[2], b[3]) };
                    node.Parent = parents[depth - 1];
                    node.Parent.Children.Add(node);
                    parents.RemoveRange(depth, parents.Count - depth);
                    parents.Add(node);
                }
                node.Id = Nodes.Count + 1;
                Nodes.Add(node);
            }
        }

        /// <summary>The Java window with that handle, or null when the window is no Java window.</summary>
        public AccessibleWindow CreateAccessibleWindow(IntPtr window) =>
            Nodes.OfType<AccessibleWindow>().FirstOrDefault(w => w.Hwnd == window);
    }
}

// Stand-in for the Java Access Bridge interop library (WindowsAccessBridgeInterop) and a running
// Java application: the types and members the code names. There is no Java application behind it
// yet, so the bridge's calls throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Drawing;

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
    }

    public abstract class AccessibleNode
    {
        public abstract IEnumerable<AccessibleNode> GetChildren();
        public abstract PropertyList GetProperties(PropertyOptions options);
        public abstract Rectangle? GetScreenRectangle();
        public abstract int GetIndexInParent();
    }

    public abstract class AccessibleWindow : AccessibleNode
    {
        public abstract int JvmId { get; }
    }

    public class AccessBridgeFunctions
    {
        public virtual bool GetAccessibleContextFromHWND(IntPtr window, out int vmid, out JavaObjectHandle context) => throw new NotSupportedException();
        public virtual bool GetAccessibleContextInfo(int vmid, JavaObjectHandle context, out AccessibleContextInfo info) => throw new NotSupportedException();
        public virtual JavaObjectHandle GetAccessibleChildFromContext(int vmid, JavaObjectHandle context, int index) => throw new NotSupportedException();
        public virtual JavaObjectHandle GetAccessibleParentFromContext(int vmid, JavaObjectHandle context) => throw new NotSupportedException();
        public virtual int GetVisibleChildrenCount(int vmid, JavaObjectHandle context) => throw new NotSupportedException();
    }

    public class AccessBridge
    {
        public AccessBridgeFunctions Functions { get; } = new AccessBridgeFunctions();
        public virtual AccessibleWindow CreateAccessibleWindow(IntPtr window) => throw new NotSupportedException();
    }
}

/*
 * Wraps either the Java window itself, which acts as the search root, or a single accessible node.
 * It exposes the wrapped object's children, neighbor links and depth. Only node wrappers get
 * NodeProperties. A window wrapper leaves Properties and Data null and reads its children from the
 * window instead.
 */
using System.Collections.Generic;
using WindowsAccessBridgeInterop;

namespace ZalsaNor.Finder.Java
{
    public class JavaNode
    {
        private readonly AccessibleWindow _window;
        private readonly AccessibleNode _node;

        private JavaNode _parent;
        private JavaNode _previous;
        private JavaNode _next;
        public JavaNode Parent
        {
            // The window root has no properties to report, so a node under it reads no parent.
            get => _parent?._window != null ? null : _parent;
            set => _parent = value;
        }

        public JavaNode Previous
        {
            get => _previous;
            set => _previous = value;
        }

        public JavaNode Next
        {
            get => _next;
            set => _next = value;
        }

        /// <summary>
        /// Null for a window wrapper.
        /// </summary>
        public AccessibleNode Data => _node;
        public NodeProperties Properties { get; }
        public int Depth = 0;

        private JavaNode()
        {
            Parent = null;
            Previous = null;
            Next = null;
        }

        public JavaNode(AccessibleWindow window) :
            this()
        {
            _window = window;
        }

        public JavaNode(AccessibleNode node) :
            this()
        {
            _node = node;
            Properties = new NodeProperties(_node);
        }

        public IEnumerable<AccessibleNode> GetChildren()
        {
            // Uses whichever of window or node was given; each public constructor sets exactly one
            // of them.
            return (_window ?? _node).GetChildren();
        }
    }
}

/*
 * A tree node linking a GuiComponent to its parent node, which is fixed at construction, and to a
 * child list that is attached later with SetChildren.
 */
using System.Collections.Generic;
using sapfewse;

namespace ZalsaNor
{
    public class SAPElementTree
    {
        private GuiComponent element;
        private List<SAPElementTree> children;
        private SAPElementTree parentElement;

        public SAPElementTree(GuiComponent element , SAPElementTree parentElement)
        {
            this.element = element;
            this.parentElement = parentElement;
        }

        public GuiComponent GetElement()
        {
            return element;
        }

        public SAPElementTree GetParentElement()
        {
            return parentElement;
        }

        /// <summary>
        /// Replaces the whole child list. SAPElementTreeCache calls it once for each container
        /// after it has built a node for every child.
        /// </summary>
        public void SetChildren(List<SAPElementTree> children)
        {
            this.children = children;
        }

    }
}

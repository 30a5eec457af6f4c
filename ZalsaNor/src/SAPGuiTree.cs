/*
 * Treats each node of a SAP GUI tree control as an element of its own. It finds a node by key, by
 * screen point or by exact text, and fills a ZalveliaSAPWrapper for it. Node offsets from the tree
 * are added to the tree's own position to give each node's coordinates. Every wrapper keeps the
 * tree itself as its SAP element and builds its id as the tree id, a slash and the node key. The
 * shell given to the constructor must be a GuiTree, because each method casts it on entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UIAutomationClient;
using log4net;
using CalbeFen;
using CalbeFen.Observer;
using System.Diagnostics;
namespace ZalsaNor
{
    /// <summary>
    /// Gives tree nodes the shell-component operations, so callers can reach tree nodes the same
    /// way they reach other shell children.
    /// </summary>
    class SAPGuiTree : SAPGuiShellComponent
    {
        /// <summary>
        /// This is stored as a plain shell and cast to GuiTree in each method, so a non-tree shell
        /// fails only when a method is called.
        /// </summary>
        private sapfewse.GuiShell shell;

        public SAPGuiTree(sapfewse.GuiShell shell)
        {
            this.shell = shell;
        }

        /* Function to get the element from SAPGuiTree, Fills zalveliaSAPWrapper with the required details from the found element*/
        public void GetElementById(ZalveliaSAPWrapper element, string id)
        {
            /* Typecasting the shell to SAP GuiTree */
            sapfewse.GuiTree tree = (sapfewse.GuiTree)(this.shell);
            Logger.Log.Debug("Tree located: " + tree.Id);
            int treeScreenLeft = tree.ScreenLeft;
            int treeScreenTop = tree.ScreenTop;
            //now fill zalveliaSapWrapper the required proprties from the node
            string nodeText = tree.GetNodeTextByKey(id);
            int nodeLeft = tree.GetNodeLeft(id);
            int nodeTop = tree.GetNodeTop(id);
            int nodeWidth = tree.GetNodeWidth(id);
            int nodeHeight = tree.GetNodeHeight(id);

            Logger.Log.Debug("Node located: " + id + " Left: " + nodeLeft + " Top: " + nodeTop + " Width: " + nodeWidth + " Height: " + nodeHeight + " Tree screen left: " + tree.ScreenLeft + " Tree screen top: " + tree.ScreenTop + " Tree Left: " + tree.Left + " Tree Top: " + tree.Top);

            // The wrapped SAP element is the whole tree, not the node. Any action on it through
            // this reference therefore targets the tree.
            element.setSAPElement(tree);
            // Screen position is the tree's screen origin plus the node offset. For example, a
            // tree at ScreenLeft 100 with a node at left 20 gives 120.
            element.screenLeft = tree.ScreenLeft + nodeLeft;
            element.id = tree.Id + "/" + id;
            element.helpText = tree.GetNodeTextByKey(id);
            element.height = nodeHeight;
            element.screenTop = tree.ScreenTop + nodeTop;
            // The parent id is stored in window-relative form here, while GetElementByPosition
            // stores the full tree id.
            element.p_id = SAPCommonUtil.GetRelativeId(tree.Id);
            // The relative id is just the node key, with no window path.
            element.relativeId = id;
            element.p_name = tree.Name;
            element.p_type = tree.TypeAsNumber;
            element.p_typeName = tree.Type;
            element.name = tree.GetNodeTextByKey(id);
            // A node with empty text is named by its key, so name is never left empty.
            if (string.IsNullOrEmpty(element.name))
            {
                element.name = id;
            }
            // Left and top are offsets relative to the tree's own Left and Top, not screen
            // positions.
            element.left = tree.Left + nodeLeft;
            element.top = tree.Top + nodeTop;
            element.type = tree.TypeAsNumber;
            element.typeName = this.shell.SubType;
            element.containerType = tree.ContainerType;
            element.width = nodeWidth;
        }

        /// <summary>
        /// Scans every node key in tree order and fills the wrapper from the first node whose box
        /// contains the point, then stops. When no node matches, the wrapper is left untouched.
        /// </summary>
        public void GetElementByPosition(sapfewse.GuiSession session, ZalveliaSAPWrapper element, tagPOINT point)
        {
            /* Typecasting the shell to SAP GuiTree */
            sapfewse.GuiTree tree = (sapfewse.GuiTree)(this.shell);
            // The active window is read here because GetElement's shell branch does not stamp it
            // on the wrapper.
            string activeWindowId = session.ActiveWindow.Id;
            string activeWindowName = session.ActiveWindow.Text;
            Logger.Log.Debug("Tree located: " + tree.Id);
            int treeScreenLeft = tree.ScreenLeft;
            int treeScreenTop = tree.ScreenTop;
            // The hit test is inclusive on all edges. For example, with tree ScreenLeft 100, node
            // left 20 and width 50, any x from 120 to 170 matches. A point on an edge shared by
            // two nodes goes to the earlier key.
            foreach (var nodeKey in tree.GetAllNodeKeys())
            {
                string currNodeKey = (string)nodeKey;
                int currNodeHeight = tree.GetNodeHeight(currNodeKey);
                // Nodes that report zero height are skipped before their other dimensions are
                // read.
                if (currNodeHeight != 0)
                {
                    /* 2. Check Node dimensions */
                    int nodeLeft = tree.GetNodeLeft(currNodeKey);
                    int nodeTop = tree.GetNodeTop(currNodeKey);
                    int nodeWidth = tree.GetNodeWidth(currNodeKey);
                    int nodeHeight = tree.GetNodeHeight(currNodeKey);

                    Logger.Log.Debug("Node located: " + currNodeKey + " Left: " + nodeLeft + " Top: " + nodeTop + " Width: " + nodeWidth + " Height: " + nodeHeight + " Tree screen left: " + tree.ScreenLeft + " Tree screen top: " + tree.ScreenTop + " Tree Left: " + tree.Left + " Tree Top: " + tree.Top);

                    /* If X, Y falls within the node dimensions we are done */
                    if ((treeScreenLeft + nodeLeft <= point.x && treeScreenLeft + nodeLeft + nodeWidth >= point.x) && (treeScreenTop + nodeTop <= point.y && treeScreenTop + nodeTop + nodeHeight >= point.y))
                    {
                        //now fill zalveliaSapWrapper the required proprties from the node
                        element.setSAPElement(tree);
                        element.screenLeft = tree.ScreenLeft + nodeLeft;
                        element.id = tree.Id + "/" + currNodeKey;
                        element.helpText = tree.GetNodeTextByKey(currNodeKey);
                        element.activeWindowId = activeWindowId;
                        element.activeWindowName = activeWindowName;
                        element.height = nodeHeight;
                        element.screenTop = tree.ScreenTop + nodeTop;
                        element.p_id = tree.Id;
                        element.relativeId = currNodeKey;
                        element.p_name = tree.Name;
                        element.p_type = tree.TypeAsNumber;
                        element.p_typeName = tree.Type;
                        element.name = tree.GetNodeTextByKey(currNodeKey);
                        if (string.IsNullOrEmpty(element.name))
                        {
                            element.name = currNodeKey;
                        }
                        element.left = tree.Left + nodeLeft;
                        element.top = tree.Top + nodeTop;
                        element.type = tree.TypeAsNumber;
                        element.typeName = this.shell.SubType;
                        element.containerType = tree.ContainerType;
                        element.width = nodeWidth;
                        // Only the first matching node is used, even if later nodes overlap the
                        // point.
                        break;
                    }
                }
            }
        }

        /* Function to get the element from the SAP GuiTree , fills the zalveliaElement in the list with the required Element Details*/
        public List<IUIElement> GetElementByName(string name)
        {
            /* Typecasting the shell to SAPGui Tree */
            sapfewse.GuiTree tree = (sapfewse.GuiTree)(this.shell);
            // Every node whose text matches gets its own wrapper, so duplicate node texts all
            // appear in the result.
            List<IUIElement> elementChildren = new List<IUIElement>(); //this list will store all the nodes of the tree along with their details that matches the node name

            Logger.Log.Debug("Tree located: " + tree.Id);
            // A tree with no node keys returns an empty list rather than failing in the loop.
            if (tree.GetAllNodeKeys() == null) /* If the tree has no elements */
            {
                return elementChildren;
            }
            foreach (var nodeKey in tree.GetAllNodeKeys())
            {
                string currNodeKey = (string)nodeKey;

                string nodeText = tree.GetNodeTextByKey(currNodeKey);
                // The match is exact and case-sensitive. A node whose text is null would throw
                // here.
                if (nodeText.Equals(name)) /* If the node name is matched */
                {

                    Logger.Log.Debug("SAP Element found with name" + name);

                    ZalveliaSAPWrapper zalveliaElement = new ZalveliaSAPWrapper();

                    int treeScreenLeft = tree.ScreenLeft;
                    int treeScreenTop = tree.ScreenTop;
                    tree.GetNodeTextByKey(currNodeKey);
                    int nodeLeft = tree.GetNodeLeft(currNodeKey);
                    int nodeTop = tree.GetNodeTop(currNodeKey);
                    int nodeWidth = tree.GetNodeWidth(currNodeKey);
                    int nodeHeight = tree.GetNodeHeight(currNodeKey);

                    Logger.Log.Debug("Node located: " + currNodeKey + " Left: " + nodeLeft + " Top: " + nodeTop + " Width: " + nodeWidth + " Height: " + nodeHeight + " Tree screen left: " + tree.ScreenLeft + " Tree screen top: " + tree.ScreenTop + " Tree Left: " + tree.Left + " Tree Top: " + tree.Top);

                    // These fields mirror GetElementById, including the relative parent id and the
                    // fallback from an empty name to the key.
                    zalveliaElement.setSAPElement(tree);
                    zalveliaElement.screenLeft = tree.ScreenLeft + nodeLeft;
                    zalveliaElement.id = tree.Id + "/" + currNodeKey;
                    zalveliaElement.helpText = tree.GetNodeTextByKey(currNodeKey);
                    zalveliaElement.height = nodeHeight;
                    zalveliaElement.screenTop = tree.ScreenTop + nodeTop;
                    zalveliaElement.p_id = SAPCommonUtil.GetRelativeId(tree.Id);
                    zalveliaElement.relativeId = currNodeKey;
                    zalveliaElement.p_name = tree.Name;
                    zalveliaElement.p_type = tree.TypeAsNumber;
                    zalveliaElement.p_typeName = tree.Type;
                    zalveliaElement.name = tree.GetNodeTextByKey(currNodeKey);
                    if (string.IsNullOrEmpty(zalveliaElement.name))
                    {
                        zalveliaElement.name = currNodeKey;
                    }
                    zalveliaElement.left = tree.Left + nodeLeft;
                    zalveliaElement.top = tree.Top + nodeTop;
                    zalveliaElement.type = tree.TypeAsNumber;
                    zalveliaElement.typeName = this.shell.SubType;
                    zalveliaElement.containerType = tree.ContainerType;
                    zalveliaElement.width = nodeWidth;
                    elementChildren.Add(new SAPElement(zalveliaElement));
                }
            }
            return elementChildren;
        }

        /// <summary>
        /// Refreshes only the geometry and help text of an existing wrapper for the given node key.
        /// It leaves id, names, type and the SAP element as they were. This is useful after a tree
        /// has scrolled or moved.
        /// </summary>
        public void GetCoordinates(ZalveliaSAPWrapper element, string id)
        {
            /* Typecasting the shell to SAPGuiTree */
            sapfewse.GuiTree tree = (sapfewse.GuiTree)(this.shell);
            Logger.Log.Debug("Tree located: " + tree.Id);
            int treeScreenLeft = tree.ScreenLeft;
            int treeScreenTop = tree.ScreenTop;
            string nodeText = tree.GetNodeTextByKey(id);
            int nodeLeft = tree.GetNodeLeft(id);
            int nodeTop = tree.GetNodeTop(id);
            int nodeWidth = tree.GetNodeWidth(id);
            int nodeHeight = tree.GetNodeHeight(id);

            // For example, a tree at ScreenTop 200 with the node at top 40 and height 18 gives
            // screenTop 240 and height 18.
            element.screenLeft = tree.ScreenLeft + nodeLeft;
            element.height = nodeHeight;
            element.left = tree.Left + nodeLeft;
            element.top = tree.Top + nodeTop;
            element.screenTop = tree.ScreenTop + nodeTop;
            element.width = nodeWidth;
            element.helpText = tree.GetNodeTextByKey(id);
        }
    }
}

using System;
using System.Linq;

namespace ZalsaNor
{
    /// <summary>
    /// Class to return all shell functionalities
    /// </summary>
    class SAPGuiShellFactory
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public SAPGuiShellFactory()
        {
        }

        /// <summary>
        /// Method to return all sub-types of shells from SAP GUI
        /// </summary>
        /// <param name="shell">Parent shell of the target element</param>
        public SAPGuiShellComponent GetShellChildComponent(sapfewse.GuiShell shell)
        {
            // The subtype picks the wrapper: Tree and GridView get dedicated handling, and every
            // other subtype falls back to the plain shell.
            if (shell.SubType.Equals("Tree"))
            {
               return new SAPGuiTree(shell);
            }
            else if (shell.SubType.Equals("GridView"))
            {
                return new SAPGuiGridView(shell);
            }
            else return new SAPGuiShell(shell);
        }
    }
}

/*
 * Internal contract for locating SAP GUI shell elements by id, screen position or name, and for
 * reading coordinates. Only the name lookup returns its results directly.
 */
using sapfewse;
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen;

namespace ZalsaNor
{
    internal interface SAPGuiShellComponent
    {
        void GetElementById(ZalveliaSAPWrapper element, string id);

        void GetElementByPosition(GuiSession session, ZalveliaSAPWrapper element, tagPOINT point);

        List<IUIElement> GetElementByName(string name);

        void GetCoordinates(ZalveliaSAPWrapper element, string id);
    }
}

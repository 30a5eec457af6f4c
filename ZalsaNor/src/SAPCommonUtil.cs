/*
 * Copies a SAP GUI component's identity, geometry, text and parent details into a
 * ZalveliaSAPWrapper by reading named properties. It also derives the window-relative form of a
 * component id, which the wrapper stores as its relative id.
 */
using System;
using UIAutomationClient;
using log4net;
using CalbeFen;
using CalbeFen.Observer;

namespace ZalsaNor
{
    class SAPCommonUtil
    {
        /// <summary>
        /// Reads every property by name through PlayerUtil, so the component argument must be a
        /// GuiComponent that has all of these properties. A missing or null property fails on the
        /// cast or on ToString.
        /// </summary>
        public static void GetZalveliaWrapper<T>(ZalveliaSAPWrapper element, T component) where T : class
        {
            //setting default values
            element.setSAPElement((sapfewse.GuiComponent)component);
            element.screenLeft = (int)PlayerUtil.GetProperty(component, "ScreenLeft");
            element.id = PlayerUtil.GetProperty(component, "Id").ToString();
            element.height = (int)PlayerUtil.GetProperty(component, "Height");
            element.screenTop = (int)PlayerUtil.GetProperty(component, "ScreenTop");
            element.helpText = PlayerUtil.GetProperty(component, "Text").ToString();
            // This relies on id already being set above. The relative id keeps only the part from
            // the first window segment onward.
            element.relativeId = SAPCommonUtil.GetRelativeId(element.id);
            var par = PlayerUtil.GetProperty(component, "Parent");
            // A component without a parent leaves the four parent fields as they were, so they
            // keep whatever the wrapper already held.
            if (par != null)
            {
                element.p_id = PlayerUtil.GetProperty(par, "Id").ToString();
                element.p_name = PlayerUtil.GetProperty(par, "Name").ToString();
                element.p_type = (int)PlayerUtil.GetProperty(par, "TypeAsNumber");
                element.p_typeName = PlayerUtil.GetProperty(par, "Type").ToString();
            }
            element.name = PlayerUtil.GetProperty(component, "Name").ToString();
            element.left = (int)PlayerUtil.GetProperty(component, "Left");
            element.top = (int)PlayerUtil.GetProperty(component, "Top");
            element.type = (int)PlayerUtil.GetProperty(component, "TypeAsNumber");
            element.typeName = PlayerUtil.GetProperty(component, "Type").ToString();
            element.containerType = (bool)PlayerUtil.GetProperty(component, "ContainerType");
            element.width = (int)PlayerUtil.GetProperty(component, "Width");
        }

        /// <summary>
        /// Returns the id from the first "/wnd[" onward, or the whole id when that marker is
        /// absent. For example, "/app/con[0]/ses[0]/wnd[0]/usr/txtA" yields "/wnd[0]/usr/txtA". A
        /// null id throws on IndexOf.
        /// </summary>
        public static string GetRelativeId(string id)
        {
            int i = id.IndexOf("/wnd[");
            if (i != -1)
            {
                return id.Substring(i);
            }
            return id;
        }
    }
}

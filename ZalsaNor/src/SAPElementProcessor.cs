using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using UIAutomationClient;
using sapfewse;
using saprotwr.net;
using CalbeFen;
using CalbeFen.Helper;
using CalbeFen.Observer;
using System.Diagnostics;
namespace ZalsaNor
{
    /// <summary>
    /// Process-wide singleton that maps window handles to scripting sessions and resolves elements
    /// by id, name or point.
    /// </summary>
    class SAPElementProcessor
    {
        /// <summary>
        /// Type number that marks a GuiShell. Components of this type hold child controls of their
        /// own, such as trees, so they go through the shell-specific lookup.
        /// </summary>
        private const int GuiShell_TYPE = 122;
        /// <summary>
        /// This map is not locked. Only the creation of the instance is guarded.
        /// </summary>
        private IDictionary<IntPtr, sapfewse.GuiSession> _windowHandleVsGuiSessionMap = new Dictionary<IntPtr, sapfewse.GuiSession>();
        private SAPElementProcessor() { }
        private static readonly object instanceLock = new object();
        private static SAPElementProcessor instance = null;

        public static SAPElementProcessor Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new SAPElementProcessor();
                    }
                    return instance;
                }
            }
        }

        //This will return the last item that matches the point
        private object getLastElement<T>(T component, tagPOINT cursorCoordinates, int parentX, int parentY) where T : class
        {
            string name = (string)PlayerUtil.GetProperty(component, "Name");
            string type = (string)PlayerUtil.GetProperty(component, "Type");
            bool containerType = (bool)PlayerUtil.GetProperty(component, "ContainerType");
            if (containerType)
            {
                try
                {
                    var childVector = (GuiComponentCollection)PlayerUtil.GetProperty(component, "Children");
                    for (int i = 0; i < childVector.Count; i++)
                    {
                        GuiComponent childCom = childVector.ElementAt(i);
                        int childScreenLeft = (int)PlayerUtil.GetProperty(childCom, "ScreenLeft");
                        int childScreenTop = (int)PlayerUtil.GetProperty(childCom, "ScreenTop");
                        int childHeight = (int)PlayerUtil.GetProperty(childCom, "Height");
                        int childWidth = (int)PlayerUtil.GetProperty(childCom, "Width");

                        //check if child contains the point
                        int parentOuterX = parentX + childScreenLeft;
                        int parentOuterY = parentY + childScreenTop;
                        if ((cursorCoordinates.x >= parentOuterX && cursorCoordinates.x <= (parentOuterX + childWidth))
                            && (cursorCoordinates.y >= parentOuterY && cursorCoordinates.y <= (parentOuterY + childHeight)))
                        {
                            //if current child contains the point, there could be more suitable children, hence we need to recursively search
                            return getLastElement(childCom, cursorCoordinates, parentX, parentY);
                        }
                    }
                }
                catch (Exception err)
                {
                    Logger.Log.Debug("Exception while fetching the childer of the component: " + name + " Type: " + type + " Exception: " + err.Message);
                }
            }
            else
            {
                Logger.Log.Debug("Element is not container, hence returning the input element: " + name + " Type: " + type);
            }
            return component;
        }


        public IUIElement GetElementById(string id, int controlTypeId, sapfewse.GuiSession session)
        {
            return GetElementById(id, controlTypeId, session, (sapfewse.GuiVContainer)session.ActiveWindow);
        }

        //Get element based on id, will fail if the element does not exist anymore.
        public IUIElement GetElementById(string id, int controlTypeId, sapfewse.GuiSession session, sapfewse.GuiVContainer ancestorElement)
        {

            Stopwatch sw = Stopwatch.StartNew();
            // Rebuilds the id under the given session by joining the session id with the
            // window-relative part. This lets ids recorded in another session still resolve.
            id = session.Id + SAPCommonUtil.GetRelativeId(id);
            Logger.Log.Debug("modified id is : " + id);
            // The false argument makes FindById return null instead of throwing when nothing
            // matches, so a missing element leads to a null result.
            sapfewse.GuiComponent sapElement = ((sapfewse.ISapVContainerTarget)ancestorElement).FindById(id, false);
            string activeWindowName = session.ActiveWindow.Text;
            string activeWindowId = session.ActiveWindow.Id;
            ZalveliaSAPWrapper element = null;
            // Shell ids can carry a child key that FindById cannot resolve, so they are handed to
            // the shell utility together with the raw result.
            if (controlTypeId == GuiShell_TYPE)
            {
                /* If the control type is SAPGui Shell */
                GuiShellUtil.GetElementById(sapElement, id, ancestorElement, out element);
            }
            else
            {
                //in non gui shell cases
                if (sapElement == null)
                {
                    Logger.Log.Debug("SAP Element not Found with ID: " + id);
                }
                else
                {
                    element = new ZalveliaSAPWrapper();
                    SAPCommonUtil.GetZalveliaWrapper(element, sapElement);
                }
            }
            if (element != null)
            {
                element.activeWindowName = activeWindowName;
                element.activeWindowId = activeWindowId;
                Logger.Log.Debug("id after finding element : " + element.id);
            }
            sw.Stop();
            IPCObserver.Instance.Process(sw.Elapsed, "SAPElementProcessor->GetElementById");
            // The timing is reported even when nothing is found.
            return (element == null) ? null : new SAPElement(element);
        }

        //This function will return the SAPElement corresponding to the point
        private IUIElement GetElement(IntPtr hWnd, tagPOINT point)
        {
            sapfewse.GuiSession session = getSession(hWnd);
            if (session == null)
            {
                return null;
            }

            /* Get all elements at the point passed */
            var childCollection = ((sapfewse.ISapSessionTarget)session).FindByPosition(point.x, point.y, false);
            string activeWindowName = session.ActiveWindow.Text;
            string activeWindowId = session.ActiveWindow.Id;
            GuiComponent lastChildElement = null;
            ZalveliaSAPWrapper element = null;
            if (childCollection == null)
            {
                Logger.Log.Debug("SAP Element Not Found, x: " + point.x + " y: " + point.y);
                return null;
            }
            else
            {
                Stopwatch sw = Stopwatch.StartNew();
                element = new ZalveliaSAPWrapper();
                // Only the first id from FindByPosition is used. The recursive walk then picks the
                // innermost container child under the point.
                string firstElementId = childCollection.ElementAt(0);
                object par = PlayerUtil.InvokeMethod(session, "findById", new object[] { firstElementId });
                // Offsets stay 0,0 at every level because the children's ScreenLeft and ScreenTop
                // values are already absolute.
                var lastElement = getLastElement(par, point, 0, 0);
                lastChildElement = (GuiComponent)lastElement;
                Logger.Log.Debug("Element found " + lastChildElement.TypeAsNumber.ToString() + " Name " + lastChildElement.Name);
                if (lastChildElement.TypeAsNumber == GuiShell_TYPE)
                {
                    //this is shell type element, which can have multiple child components
                    Logger.Log.Debug("Shell located: " + lastChildElement.Id);
                    GuiShell shell = (GuiShell)lastChildElement;

                    /* In case the control type is SAPGui shell, creating shellFactory instance to get
                     * the particular child component element.*/
                    SAPGuiShellFactory shellFactory = new SAPGuiShellFactory();
                    SAPGuiShellComponent shellComponent = shellFactory.GetShellChildComponent(shell);
                    // If the factory has no handler for this shell kind, the wrapper is returned
                    // empty.
                    if (shellComponent != null)
                    {
                        shellComponent.GetElementByPosition(session, element, point);
                        Logger.Log.Debug("Element loaded with: relativeId " + element.relativeId + " Left: " + element.left + " Top: " + element.top + " Width: " + element.width + " Height: " + element.height + " Element screen left: " + element.screenLeft + " Element screen top: " + element.screenTop);
                    }
                }
                else
                {
                    //we can directly wrap the element here.
                    element.activeWindowName = activeWindowName;
                    element.activeWindowId = activeWindowId;
                    SAPCommonUtil.GetZalveliaWrapper(element, lastElement);
                }
                sw.Stop();
                IPCObserver.Instance.Process(sw.Elapsed, "SAPElementProcessor->GetELement");
                return new SAPElement(element);
            }
        }

        /// <summary>
        /// The name and controlTypeId arguments are not used. Only the point decides the result.
        /// </summary>
        public IUIElement GetElementByCoordinates(IntPtr hWnd, int inX, int inY, string name, int controlTypeId)
        {
            tagPOINT point;
            point.x = inX;
            point.y = inY;
            return GetElement(hWnd, point);
        }

        /// <summary>
        /// Check for busy state of the session before sending it to the caller
        /// </summary>
        /// <param name="session">SAP gui session received from the connection</param>
        private void WaitForSessionAvailability(sapfewse.GuiSession session)
        {
            int waitedTime = 0;
            if (session != null && session.IsActive)
            {
                while (session.Busy && (waitedTime < 60000))
                {
                    Logger.Log.Debug("The session is busy, waiting for it to become free");
                    System.Threading.Thread.Sleep(10);
                    waitedTime += 10;
                }
            }
        }

        //This will get the session for the given window, this will store the mapping of the window handle to the sapSession */
        public sapfewse.GuiSession getSession(IntPtr hWnd)
        {
            if (SAPFreezeScenarios.ShouldSkipWindowHandle(hWnd))
            {
                // Skip UI automation for problematic window handles
                return null;
            }
            // Called before any scripting access for every lookup, including lookups served from
            // the cache.
            MouseUtil.checkForMousePress();
            //1. first check in the map
            try
            {
                sapfewse.GuiSession session;
                // A cached session whose object has gone stale throws while reading Busy, and the
                // code then falls through to a fresh scan.
                if (_windowHandleVsGuiSessionMap.TryGetValue(hWnd, out session))
                {
                    WaitForSessionAvailability(session);
                    Logger.Log.Debug("The session is active and not busy, so it is returned");
                    return session;
                }
            }
            catch (Exception e)
            {
                // This will occur if the session that we have in the map has become invalid.
                Logger.Log.Error("SAP gui session is not active, will try to get session again", e);
            }

            try
            {
                // Fetches the scripting engine through the running object table, under the
                // configured scripting type name in upper case.
                CSapROTWrapper sapROTWrapper = (CSapROTWrapper)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("62341062-29BC-4DCE-A87A-DC0CB19BF230")));
                //get the sapGuiApp
                object sapGuiROTEntry = sapROTWrapper.GetROTEntry(CalbeFen.CommonUtil.sap_scripting_type.ToUpper());
                object sapGuiApp = sapGuiROTEntry.GetType().InvokeMember("GetScriptingEngine", System.Reflection.BindingFlags.InvokeMethod, null, sapGuiROTEntry, null);

                sapfewse.GuiApplication application = (sapfewse.GuiApplication)sapGuiApp;
                int numberOfConnections = application.Children.Count;
                Logger.Log.Debug("Active window handle is : " + hWnd);
                foreach (sapfewse.GuiConnection connection in application.Connections)
                {
                    //get to the session level
                    if (connection != null)
                    {
                        foreach (sapfewse.GuiSession opensession in connection.Children)
                        {
                            try
                            {
                                if (opensession != null)
                                {
                                    Logger.Log.Debug("window handle for session : " + opensession.ActiveWindow.Handle);
                                    // Each scanned session is written to the cache under this
                                    // handle before the handle check. When no session matches, the
                                    // last scanned session stays mapped only for the sapguiserver
                                    // fallback below.
                                    _windowHandleVsGuiSessionMap[hWnd] = opensession;
                                    WaitForSessionAvailability(opensession);
                                    // Only a session whose active window has exactly this handle
                                    // is returned directly.
                                    if ((IntPtr)opensession.ActiveWindow.Handle == hWnd)
                                    {
                                        Logger.Log.Debug("returning session after handle check");
                                        return opensession;
                                    }
                                }
                            }
                            catch (Exception error)
                            {
                                Logger.Log.Error("Error while retrieving session : " + error);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log.Error("session was never found, returning backup sesssion : " + exception);
            }

            /* If we are not able to get the active window session, we return the last active session which is in the map */
            if (CalbeFen.CommonUtil.sap_scripting_type.Equals("sapguiserver", StringComparison.OrdinalIgnoreCase))
            {
                if (_windowHandleVsGuiSessionMap.ContainsKey(hWnd))
                {
                    return _windowHandleVsGuiSessionMap[hWnd];
                }
            }
            _windowHandleVsGuiSessionMap.Remove(hWnd);
            return null;
        }

        public List<IUIElement> GetElementByName(string name, int controlTypeId, sapfewse.GuiSession session)
        {
            return GetElementByName(name, controlTypeId, session, (sapfewse.GuiVContainer)session.ActiveWindow);
        }

        /* Get element based on Name, Type and AncestorElement */
        public List<IUIElement> GetElementByName(string name, int controlTypeId, sapfewse.GuiSession session, sapfewse.GuiVContainer ancestorElement)
        {
            string activeWindowName = session.ActiveWindow.Text;
            string activeWindowId = session.ActiveWindow.Id;
            List<IUIElement> elementChildren = new List<IUIElement>();

            Logger.Log.Debug("Looking for SAP Element with name : " + name + " ControlTypeId: " + controlTypeId);

            Stopwatch sw = Stopwatch.StartNew();
            // Shell children are not found by FindAllByNameEx, so name lookups for shells are
            // routed to the shell utility.
            if (controlTypeId == GuiShell_TYPE)
            {
                var elementList = GuiShellUtil.GetByNamefromShells(name, ancestorElement);
                elementChildren.AddRange(elementList);
                if (elementList.Count == 0)
                {
                    Logger.Log.Debug(" SAP Elememnt Not Found With Name: " + name + " And Type:" + controlTypeId);
                }
            }
            else
            {
                try
                {
                    /* Non Shell Components are directly found with the help of FindAllByNameEx */
                    var foundComponents = ancestorElement.FindAllByNameEx(name, controlTypeId);
                    foreach (GuiComponent node in foundComponents)
                    {
                        Logger.Log.Debug("Element Found : Type " + node.TypeAsNumber + " Name " + node.Name);
                        ZalveliaSAPWrapper childElement = new ZalveliaSAPWrapper();
                        SAPCommonUtil.GetZalveliaWrapper(childElement, node);
                        elementChildren.Add(new SAPElement(childElement));
                    }
                }
                catch (Exception ex) 
                {
                    Logger.Log.Debug(" SAP Elememnt Not Found With Name: " + name + " And Type:" + controlTypeId+ "with exception : "+ex);
                }
            }
            // The active window is stamped after collection so that both branches carry it. This
            // relies on every element's getElement returning an ZalveliaSAPWrapper.
            foreach (IUIElement cell in elementChildren)
            {
                ZalveliaSAPWrapper el = (ZalveliaSAPWrapper)cell.getElement();
                el.activeWindowName = activeWindowName;
                el.activeWindowId = activeWindowId;
            }

            sw.Stop();
            IPCObserver.Instance.Process(sw.Elapsed, "SAPElementProcessor->GetElementByName");
            return elementChildren;
        }

        /* When there are multiple windows we have to need to get the appropriate window on which element search will be performed.*/
        public bool IsElementOnDesiredWindow(IntPtr hWnd, string windowName, sapfewse.GuiSession session)
        {
            // An empty or null window name means any window is accepted.
            if (String.IsNullOrEmpty(windowName))
            {
                return true;
            }

            string activeWindowName = session.ActiveWindow.Text;
            Logger.Log.Debug(" Window Name from Request: " + windowName + " , Active Window Name: " + activeWindowName);
            // The match is case-insensitive and exact against the active window title only, not
            // against other open windows.
            return windowName.Equals(activeWindowName, StringComparison.OrdinalIgnoreCase);
        }

        public IUIElement GetElementById(IntPtr hWnd, string id, int controlTypeId)
        {
            sapfewse.GuiSession session = getSession(hWnd);
            return (session == null) ? null : GetElementById(id, controlTypeId, session);
        }

        //get elements at the given coordinates from sapFE.
        public IUIElement GetElementByCoordinates(IntPtr hWnd, int x, int y)
        {
            tagPOINT point;
            point.x = x;
            point.y = y;
            return GetElement(hWnd, point);
        }
    }
}

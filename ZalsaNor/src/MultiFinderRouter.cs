/*
 * Runs a batch of multi-find requests against one window and returns the per-step answers as a
 * JSON object. The entry point records the window handles, groups the requests that have no
 * response yet by native finder version and by CSS or non-CSS kind, and walks the element tree
 * into ElementTreeCache. It then passes each group to the finder that FinderFactory gives for its
 * version and reads the answers back from the request objects. Two helpers support OR selectors:
 * one maps each flow and step to its alternative selectors, the other swaps the next alternative
 * into still unanswered requests. A single shared instance serves all callers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Finder.Shadowui;
using static CalbeFen.TaldabexConstants;

namespace ZalsaNor
{
    public class MultiFinderRouter
    {
        private static MultiFinderRouter instance = null;
        private static readonly object Instancelock = new object();

        /// <summary>
        /// These two strings are the inner keys of the version map, one list per kind.
        /// </summary>
        public const string nonCSSRequest = "non_css";
        public const string cssRequest = "css";

        public static MultiFinderRouter Instance
        {
            get
            {
                lock (Instancelock)
                {
                    if (instance == null)
                    {
                        instance = new MultiFinderRouter();
                    }
                    return instance;
                }
            }
        }
        /// <summary>
        /// Both handles are overwritten by each GetElementsforMultiFind call and shared by every
        /// user of the singleton.
        /// </summary>
        public IntPtr windowHandle = IntPtr.Zero;
        public IntPtr mainWindowHandle = IntPtr.Zero;
        protected MultiFinderRouter()
        {
            // The tree cache is set up once, when the singleton is first created.
            ElementTreeCache.InitializeTreeCache();
        }


        public string GetElementsforMultiFind(List<MultiFindRequest> multiFindRequest,bool canReferCache,IntPtr mainwindowhandle,IntPtr hwnd, System.Threading.CancellationToken token)
        {
            Log.Debug("Inside GetElements for Multifind");
            windowHandle = hwnd;
            mainWindowHandle = mainwindowhandle;
            try
            {
                Dictionary<string, Dictionary<string, List<MultiFindRequest>>> versionMap = new Dictionary<string, Dictionary<string, List<MultiFindRequest>>>();

                // The version map has to be filled and the tree walked before any finder runs.
                InitialSetupForMultiFind(multiFindRequest, versionMap,hwnd, token);


                Dictionary<string, string> response = RouteFindRequestAndGetResponse(multiFindRequest,
                        versionMap, mainwindowhandle, hwnd, token);

                return Newtonsoft.Json.JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                // Even on failure, every request gets one entry; requests without a response
                // become 404 dummies.
                Dictionary<string, string> response = new Dictionary<string, string>();
                PopulateResponse(multiFindRequest, response);
                return Newtonsoft.Json.JsonConvert.SerializeObject(response);
            }
        }

        private Dictionary<string, string> RouteFindRequestAndGetResponse(List<MultiFindRequest> multiFindRequest
            , Dictionary<string, Dictionary<string, List<MultiFindRequest>>> versionMap, IntPtr mainwindowhandle, IntPtr hwnd, CancellationToken token)
        {
            Dictionary<string,string> response = new Dictionary<string, string>();
            // One marks dictionary is passed to every finder call of the batch, across all
            // versions and both kinds.
            Dictionary<Object, MarksV1> marksList = new Dictionary<object, MarksV1>();

            foreach (KeyValuePair<string, Dictionary<string, List<MultiFindRequest>>> versionEntry in versionMap) {

                // One finder per distinct native finder version.
                IFinder _finder = FinderFactory.FinderInstance(versionEntry.Key);

                Dictionary<string, List<MultiFindRequest>> requestsByKind = versionEntry.Value;

                if (requestsByKind.ContainsKey(nonCSSRequest))
                {
                    // Within each version, the non-CSS group runs before the CSS group.
                    _finder.GetElements(requestsByKind[nonCSSRequest], marksList,hwnd, mainwindowhandle, token);
                }
                if (requestsByKind.ContainsKey(cssRequest))
                {
                    _finder.GetElementsByCondition(requestsByKind[cssRequest], marksList, hwnd, mainwindowhandle, token);
                }
            }


            // Built from the whole input list, so requests answered before this call are reported
            // as well.
            PopulateResponse(multiFindRequest, response);
            return response;
        }

        private void InitialSetupForMultiFind(List<MultiFindRequest> multiFindRequest,  Dictionary<string, Dictionary<string, List<MultiFindRequest>>> versionMap, IntPtr hwnd, System.Threading.CancellationToken token)
        {
            // A fresh Request is used only for its default multifind_treewalk_gap.
            Request tempReq = new Request();

            PopulateVersionMapForMultiFind(multiFindRequest, versionMap, token);

            ElementTreeCache.GetElementTreeCache().WalkElementTree(hwnd, tempReq.multifind_treewalk_gap, token);
        }

        private void PopulateVersionMapForMultiFind(List<MultiFindRequest> multiFindRequest, 
            Dictionary<string, Dictionary<string, List<MultiFindRequest>>> versionMap, System.Threading.CancellationToken token) {
            /**
             * populate version map with the requests that have no response yet
             * Version map will have key as the version and value will be map
             *  where map will have a css type request list and a non css type request list
             */
            foreach (MultiFindRequest x in multiFindRequest)
            {
                // Requests that already have a response are left out, so they are not searched
                // again.
                if (x.response == null)
                {
                    string version = x.request.native_finder_version;
                    // Example: requests r1 and r2 of version "v1", neither display-selector, and
                    // r3 of "v2" give {"v1": {"non_css": [r1, r2]}, "v2": {...}}. A null version
                    // makes ContainsKey throw, and the outer catch turns that into an all-404
                    // reply.
                    Dictionary<string, List<MultiFindRequest>> requestsByKind = versionMap.ContainsKey(version) ? versionMap[version] : null;
                    if (requestsByKind == null)
                    {
                        requestsByKind = new Dictionary<string, List<MultiFindRequest>>();
                        versionMap.Add(version, requestsByKind);
                    } 

                    if (!x.request.is_display_selector_flow)
                    {
                        List<MultiFindRequest> nonCSSList = versionMap[version].ContainsKey(nonCSSRequest) ? versionMap[version][nonCSSRequest] : null;
                        if (nonCSSList == null)
                        {
                            nonCSSList = new List<MultiFindRequest>();
                            requestsByKind.Add(nonCSSRequest, nonCSSList);
                        }
                        nonCSSList.Add(x);
                    }
                    else if (x.request.is_display_selector_flow)
                    {
                        List<MultiFindRequest> CSSList = versionMap[version].ContainsKey(cssRequest) ? versionMap[version][cssRequest] : null;
                        if (CSSList == null)
                        {
                            CSSList = new List<MultiFindRequest>();
                            requestsByKind.Add(cssRequest, CSSList);
                        }
                        CSSList.Add( x);
                    }
                }
            }
        }

         private void PopulateResponse(List<MultiFindRequest> multiFindRequest, Dictionary<string, string> response)
        {
            // Keys are 1-based positions in input order ("1", "2", ...), not the requests' own
            // step numbers.
            int step = 1;
            foreach (MultiFindRequest x in multiFindRequest)
            {
                if (x.response != null)
                {
                    response.Add(step.ToString()??"", x.response);
                }
                else
                {
                    // An unanswered request gets a 404 ELEMENT_NOTFOUND dummy carrying its step
                    // and flow id.
                    response.Add(step.ToString() ?? "", CommonUtil.DummyResponse(404, x.request.step, x.request.flow_id, ELEMENT_NOTFOUND,""));
                }
                step++;
            }
            // Marker entry added after all step entries.
            response.Add("multi_find_response", "true");
        }

        public void FillDummyResponse(List<MultiFindRequest> mfr) {

            foreach (MultiFindRequest x in mfr) {
                // Every response is overwritten with a 500 INTERNAL_ERROR dummy, including
                // responses already set.
                x.response = CommonUtil.DummyResponse(500, x.request.step, x.request.flow_id, INTERNAL_ERROR,"");
            }
        }

        public Dictionary<string, List<Request>> GetORBasedCssRequestMapping(List<MultiFindRequest> multiFind) {

            Dictionary<string, List<Request>> ORBasedCssUnionReq = new Dictionary<string, List<Request>>();

            if (multiFind.Count == 0) {
                return ORBasedCssUnionReq;
            }

            // Each request gets a fresh, empty final_possibles list, whether or not it has OR
            // selectors.
            foreach (MultiFindRequest x in multiFind) {

                //initializing final_possibles
                x.final_possibles = new List<IUIAutomationElement>();

                if (x.request.or_selectors != null && x.request.or_selectors.Count > 0) {

                    // Key format is flow id and step joined by a colon, e.g. flow "f1", step 3
                    // gives "f1:3".
                    string flowstep = x.request.flow_id + ":" + x.request.step;

                    // Add throws if two requests share the same flow id and step.
                    ORBasedCssUnionReq.Add(flowstep, x.request.or_selectors);
                }
            }
            return ORBasedCssUnionReq;
        }

        /// <summary>
        /// Collects the unanswered requests that have an alternative at position currIdx and
        /// switches each to that alternative. Example: with two OR selectors, currIdx 0 and 1 pick
        /// them in turn, and currIdx 2 returns an empty list.
        /// </summary>
        public List<MultiFindRequest> GetNotFoundRequests(List<MultiFindRequest> multiFind, int currIdx,
            Dictionary<string, List<Request>> allStepsORBasedCssRequestMapping) {

            List<MultiFindRequest> notFoundRequests = new List<MultiFindRequest>();

            if (multiFind.Count == 0)
            {
                return notFoundRequests;
            }


            foreach (MultiFindRequest x in multiFind)
            {
                string flowstep = x.request.flow_id + ":" + x.request.step;

                if(x.response == null && allStepsORBasedCssRequestMapping.ContainsKey(flowstep)
                    && allStepsORBasedCssRequestMapping[flowstep].Count > currIdx) {
                    notFoundRequests.Add(x);
                    // The request is replaced in place, so later calls build the key from the
                    // alternative's flow id and step.
                    x.request = allStepsORBasedCssRequestMapping[flowstep][currIdx];
                }
            }
            return notFoundRequests;
        }

    }
}

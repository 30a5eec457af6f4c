/*
 * Routes one finder request to the finder for its accessibility type and wraps the result in a
 * FinderResponse. Execute stores the request's accessibility and SAP scripting types in
 * process-wide CommonUtil fields, picks a wrapper from FinderFactory, and enables accessibility
 * before any search. Single-element methods call that wrapper directly. The two multi-find methods
 * split sub-requests into groups by lower-cased accessibility type, send each group to its own
 * finder and join the results into one array. Segmentation runs under a static lock, cancellation
 * yields null, and any other failure yields a 500 or per-request placeholder response.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using CalbeFen.Observer;
using CalbeFen.Win32;
using ZalsaNor.Interface;
using WindowsAccessBridgeInterop;

namespace ZalsaNor.Finder
{
    public static class FinderBridge
    {
        /// <summary>
        /// Groups multi-find requests by lower-cased accessibility type so each group goes to one
        /// finder. Precedence is the request's own type, then the parent request's type when it is
        /// not empty, then the process-wide CommonUtil._accessibility_type, then the parent's empty
        /// type. Requests with no type anywhere are dropped and get no response. The parent's type
        /// is read from the request, not from the global, which a concurrent request may have
        /// changed since Execute set it.
        /// </summary>
        private static Dictionary<string, List<MultiFindRequest>>
            GetMultifindRequestsFilteredByAccessibilityType(
                Request parentRequest,
                List<MultiFindRequest> multiFindRequest)
        {
            // Keys are lower-cased, so "SapGui" and "sapgui" land in one group; a request keeps
            // its list position within its group.
            var filteredRequests = new Dictionary<string, List<MultiFindRequest>>();

            foreach (var request in multiFindRequest)
            {
                // normalize once
                var accessibilityType =
                    (request.request.accessibilityType
                     ?? (string.IsNullOrEmpty(parentRequest.accessibilityType) ? null : parentRequest.accessibilityType)
                     ?? CommonUtil._accessibility_type
                     ?? parentRequest.accessibilityType)
                    ?.ToLowerInvariant();

                // Only reached when the request, the parent and the global all hold null.
                if (accessibilityType == null)
                    continue;

                if (!filteredRequests.ContainsKey(accessibilityType))
                    filteredRequests[accessibilityType] = new List<MultiFindRequest>();

                filteredRequests[accessibilityType].Add(request);
            }
            return filteredRequests;
        }
        /// <summary>
        /// Static, so every thread calling segmentation through this class waits on the same
        /// monitor.
        /// </summary>
        private static object lockObject = new object();

        public static FinderResponse Execute(Request request, CancellationTokenSource cts)
        {
            // Only non-empty values overwrite the globals; an empty value leaves whatever an
            // earlier request stored.
            if (!string.IsNullOrEmpty(request.accessibilityType))
                CommonUtil._accessibility_type = request.accessibilityType;

            if (!string.IsNullOrEmpty(request.sapScriptingType))
            {
                CommonUtil.sap_scripting_type = request.sapScriptingType;
            }
            // The wrapper is chosen from this request's own type when one was given, not from the
            // global, which a concurrent request may overwrite between the write above and here.
            string accessibilityType = string.IsNullOrEmpty(request.accessibilityType) ? AccesibilityUtil.GetAccessibilityType() : request.accessibilityType;
            IFinderV3 automationWrapper = FinderFactory.AutomationWrapperInstance(accessibilityType);
            try
            {
                ResponseV1 response = null;
                // A wnd_handle that Convert.ToInt32 cannot turn into an Int32 throws here and ends
                // in the generic catch, which returns an error response.
                var hWnd = new System.IntPtr(System.Convert.ToInt32(request.wnd_handle));
                int processId = NativeMethods.GetWindowProcessID(hWnd);
                var filteredRequests = new Dictionary<string, List<MultiFindRequest>>();
                // Segmentation first overwrites each sub-request's type from its control type, so
                // the grouping below always finds an explicit type on the sub-request and never
                // falls back to the parent or the global.
                if (request.nativeMethod.Equals("desktop_get_elements_for_multifind_segmentation")) {
                    PopulateAccessibilityType(request.multi_find_request);
                } 
                if (request.nativeMethod.Equals("desktop_get_elements_for_multifind") || request.nativeMethod.Equals("desktop_get_elements_for_multifind_segmentation"))
                {
                    var multiFindRequests = MultiFinderRouterV2.InstanceV2.InitializeAndGetMultiFindRequests(request, hWnd, cts);
                    filteredRequests = GetMultifindRequestsFilteredByAccessibilityType(request, multiFindRequests);
                    // Accessibility is enabled once per distinct group key before any group is
                    // searched, so mixed SAP and UI Automation requests each get their own setup.
                    foreach (var acctype in filteredRequests.Keys)
                        AccesibilityUtil.EnableAccessibility(acctype, hWnd, false, processId, false);
                }
                else
                    AccesibilityUtil.EnableAccessibility(accessibilityType, hWnd, false, processId, false);
                // An unrecognised nativeMethod leaves response null, and the caller still gets a
                // FinderResponse with its header fields filled and a null response.
                switch (request.nativeMethod)
                {
                    case "desktop_get_element_by_type":
                        response = automationWrapper.FindAllElementsByType(request, cts.Token);
                        break;
                    case "desktop_get_element_by_condition":
                        response = automationWrapper.FindAllElementsByCondition(request, cts.Token);
                        break;
                    case "desktop_get_first_element_by_type":
                        response = automationWrapper.FindFirstByType(request, cts.Token);
                        break;
                    case "desktop_get_elements_for_multifind":
                       // Returns directly and may return null when no group produced any response.
                       return FindAndSendMultiFindResponse(request, filteredRequests, cts);
                    case "desktop_get_elements_for_multifind_segmentation":
                        return FindAndSendMultiFindSegmentationResponse(request, filteredRequests, cts);
                }
                return CreateFinderResponse(request, response);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation returns null instead of an error object; the token's hash code ties
                // this line to other log lines about the same token.
                Log.Debug($"An operation is cancelled for step: {request.step} | token:{ex.CancellationToken.GetHashCode()} ");
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // For plain multi-find, one MultiFindRequest is rebuilt per original sub-request
                // and tagged with finder_request_id, so DummyResponseForMultiFind can give one
                // placeholder per sub-request. Segmentation and single finds fall through to one
                // 500 response.
                if (request.nativeMethod == "desktop_get_elements_for_multifind")
                {
                    var multifindRequests = new List<MultiFindRequest>();
                    foreach (var req in request.multi_find_request)
                    {
                        multifindRequests.Add(new MultiFindRequest
                        {
                            request = req,
                            transaction_id = request.finder_request_id
                        });
                    }
                    
                    return CreateMultiFinderResponse(request, CommonUtil.DummyResponseForMultiFind(multifindRequests));
                }
                return CreateFinderResponse(request, CommonUtil.DummyResponseObj(500, request.step, request.flow_id, "Taldabex Player encountered an internal error. Please contact support for assistance"));
            }
        }

        /// <summary>
        /// Copies the header fields, then attaches the single-find result, which may be null.
        /// </summary>
        private static FinderResponse CreateFinderResponse(Request request, ResponseV1 response)
        {
            FinderResponse finderResponse = new FinderResponse();
            CreateResponse(finderResponse, request);
            finderResponse.response = response;
            return finderResponse;
        }

        /// <summary>
        /// Same header as the single-find response, but the results go in multi_find_response and
        /// response stays unset.
        /// </summary>
        private static FinderResponse CreateMultiFinderResponse(Request request, ResponseV1[] responses)
        {
            FinderResponse finderResponse = new FinderResponse();
            CreateResponse(finderResponse, request);
            finderResponse.multi_find_response = responses;
            return finderResponse;
        }

        /// <summary>
        /// Copies the request's identifying fields so the response can be matched to the request
        /// that caused it; notificationType marks it as a Finder event.
        /// </summary>
        private static void CreateResponse(FinderResponse response, Request request)
        {
            response.notificationType = (int)EventType.Finder;
            // Same Int32 conversion as in Execute, so the handle is reported in the form it was
            // parsed.
            response.wnd_handle = System.Convert.ToInt32(request.wnd_handle);
            response.nativeMethod = request.nativeMethod;
            response.processId = request.processId;
            response.request_id = request.finder_request_id;
            response.frameId = request.frameId;
            response.request_initiator = request.request_initiator;
        }
        /// <summary>
        /// Each group is sent to the router with its own type key; non-empty results are appended
        /// in dictionary enumeration order. Returns null if every group returned null or an empty
        /// array.
        /// </summary>
        private static FinderResponse FindAndSendMultiFindResponse(Request request, Dictionary<string, List<MultiFindRequest>> filteredRequests, CancellationTokenSource cts)
        {
            var hWnd = new System.IntPtr(System.Convert.ToInt32(request.wnd_handle));
            List<ResponseV1> allResponses = new List<ResponseV1>();

            foreach (var entry in filteredRequests)
            {
                var accType = entry.Key;
                var requests = entry.Value;

                ResponseV1[] response = MultiFinderRouterV2.InstanceV2.GetElementsForMultiFind(
                    accType, request, requests, hWnd, cts);

                if (response != null && response.Length > 0)
                {
                    allResponses.AddRange(response);
                }
            }

            if (allResponses.Count == 0)
                return null;

            return CreateMultiFinderResponse(request, allResponses.ToArray());
        }
        /// <summary>
        /// Same shape as the multi-find path, but each group calls its wrapper's segmentation
        /// method directly, and the whole body runs under lockObject, so two segmentation requests
        /// never overlap.
        /// </summary>
        private static FinderResponse FindAndSendMultiFindSegmentationResponse(
            Request request,
            Dictionary<string, List<MultiFindRequest>> filteredRequests,
            CancellationTokenSource cts)
        {
            // Serialize segmentation requests
            lock (lockObject)
            {
                var hWnd = new System.IntPtr(System.Convert.ToInt32(request.wnd_handle));

               
                var multiFindRequests = MultiFinderRouterV2.InstanceV2.InitializeAndGetMultiFindRequests(request, hWnd, cts);

                List<ResponseV1> allResponses = new List<ResponseV1>();

                foreach (var entry in filteredRequests)
                {
                    var accType = entry.Key;
                    var requests = entry.Value;

                    // A wrapper is fetched per group key, so each group goes to the finder for its
                    // own type, not the one Execute chose.
                    var finderWrapper = FinderFactory.AutomationWrapperInstance(accType);

                    var responses = finderWrapper.FindAllElementsByConditionForSegmentation(
                        requests, hWnd, cts.Token);

                    if (responses != null && responses.Length > 0)
                    {
                        allResponses.AddRange(responses);
                    }
                }

                if (allResponses.Count == 0)
                    return null;

                return CreateMultiFinderResponse(request, allResponses.ToArray());
            }
        }
        /// <summary>
        /// Example: control_type "GuiTextField" becomes "sapgui", "Button" becomes "uiautomation".
        /// Any type already on the sub-request is overwritten.
        /// </summary>
        private static void PopulateAccessibilityType(Request[] multiFindRequest)
        {
            foreach (var request in multiFindRequest)
            {
                request.accessibilityType =
                    request.control_type.StartsWith("GUI", StringComparison.InvariantCultureIgnoreCase) ? 
                    "sapgui" : "uiautomation";
            }
        }
        #region Properties

        /// <summary>
        /// Process-wide slot for the Java Access Bridge interop object; reads return whatever was
        /// last assigned, null until then.
        /// </summary>
        public static AccessBridge JavaAccessBridge
        {
            get; set;
        }

        #endregion
    }
    
    /// <summary>
    /// Filled by CreateResponse from the Request, plus either response for a single find or
    /// multi_find_response for a multi-find.
    /// </summary>
    public class FinderResponse
    {
        public int notificationType { get; set; }
        public string nativeMethod { get; set; }
        public int processId { get; set; }
        public int wnd_handle { get; set; }
        public ResponseV1 response { get; set; }
        public string request_id { get; set; }
        public string frameId { get; set; }
        public string desktop_picker_result;
        public string request_initiator { get; set; }
        public ResponseV1[] multi_find_response { get; set; }

        public CalbeFen.Contract.Struct.MonitorInformation monitor_information { get; set; }

    }
}

/*
 * Finder contract built on Request and ResponseV1. Lookups by type, by condition or for the first
 * match return a single response. The multi-find variants work on a list of requests against a
 * main window and a marks cache and return nothing. The segmentation variant returns an array of
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CalbeFen.Contract;

namespace ZalsaNor.Interface
{
    public interface IFinderV3
    {
        /// <summary>
        /// The default token is CancellationToken.None, which can never be canceled, so callers
        /// that omit it get a call that cannot be canceled.
        /// </summary>
        ResponseV1 FindAllElementsByType(Request request, CancellationToken token = default(CancellationToken));

        ResponseV1 FindAllElementsByCondition(Request request, CancellationToken token = default(CancellationToken));

        ResponseV1 FindFirstByType(Request request, CancellationToken token = default(CancellationToken));

        void FindAllElementsByTypeForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isEditor, bool isAutomaticCssSelectorRequest, CancellationToken token = default(CancellationToken));

        void FindAllElementsByConditionForMultiFind(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isEditor, CancellationToken token = default(CancellationToken));

        string GenerateElementInformationForMultiFind(IntPtr mainWindowHandle, List<object> cachedElement, Dictionary<object, MarksV1> marksCache, MultiFindRequest request, CancellationToken token);

        ResponseV1[] FindAllElementsByConditionForSegmentation(List<MultiFindRequest> multiFindRequest, IntPtr mainWindowHandle, CancellationToken token = default(CancellationToken));
    }
}

/*
 * Abstract base for IFinderV3 implementations in which every member has a default body, so a
 * derived finder overrides only the operations it supports. The defaults do no work. The
 * single-element finders return null. The multi-find methods return without touching their lists
 * or the marks cache. GenerateElementInformationForMultiFind returns an empty string.
 */
using System.Collections.Generic;
using System.Threading;
using CalbeFen.Contract;

namespace ZalsaNor.Interface
{
    public abstract class FinderV3Adapter : IFinderV3
    {
        IFinderV3 _finderV3Implementation;

        public virtual ResponseV1 FindAllElementsByType(Request request, CancellationToken token = default(CancellationToken))
        {
            return null;
        }

        public virtual ResponseV1 FindAllElementsByCondition(Request request, CancellationToken token = default(CancellationToken))
        {
            return null;
        }

        public virtual ResponseV1 FindFirstByType(Request request, CancellationToken token = default(CancellationToken))
        {
            return null;
        }

        public virtual void FindAllElementsByTypeForMultiFind(List<MultiFindRequest> multiFindRequest, System.IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isEditor, bool isAutomaticCssSelectorRequest, CancellationToken token = default(CancellationToken)) { }

        public virtual void FindAllElementsByConditionForMultiFind(List<MultiFindRequest> multiFindRequest, System.IntPtr mainWindowHandle, Dictionary<object, MarksV1> marksCache, bool isEditor, CancellationToken token = default(CancellationToken)) { }

        public virtual string GenerateElementInformationForMultiFind(System.IntPtr mainWindowHandle, List<object> cachedElement, Dictionary<object, MarksV1> marksCache, MultiFindRequest request, CancellationToken token)
        {
            return string.Empty;
        }

        public virtual ResponseV1[] FindAllElementsByConditionForSegmentation(List<MultiFindRequest> multiFindRequest, System.IntPtr mainWindowHandle, CancellationToken token = default(CancellationToken))
        {
            // The default is an array of length one holding null, not an empty array, so a caller
            // that reads element 0 gets null instead of an index exception.
            return new List<ResponseV1>() { null }.ToArray();
        }
    }
}

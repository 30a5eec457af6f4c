/*
 * Contract that resolves details of the target application from a request.
 */
using CalbeFen.Contract;

namespace ZalsaNor
{
    public interface IFinderBridge
    {
        AppDetails GetTargetAppDetails(Request request);
    }
}

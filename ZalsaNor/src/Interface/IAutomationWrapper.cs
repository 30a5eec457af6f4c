/*
 * Contract that reads target application details from a window handle given as a string.
 */
using CalbeFen.Contract;

namespace ZalsaNor.Interface
{
    public interface IAutomationWrapper
    {
        AppDetails GetTargetAppDetails(string hwnd);
    }
}

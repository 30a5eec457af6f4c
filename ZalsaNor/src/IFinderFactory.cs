/*
 * Contract that supplies an automation wrapper for a given request.
 */
using CalbeFen.Contract;
using ZalsaNor.Interface;

namespace ZalsaNor
{
    public interface IFinderFactory
    {
        IAutomationWrapper AutomationWrapperInstance(Request request);
    }
}

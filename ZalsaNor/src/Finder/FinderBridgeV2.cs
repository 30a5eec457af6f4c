/*
 * Looks up target application details for a request. It asks the finder factory for an automation
 * wrapper and queries that wrapper with the request's window handle. Without an injected factory,
 * FinderFactoryV2 is used. A missing wrapper or any thrown exception yields null, and the
 * exception is logged as a warning.
 */
using System;
using CalbeFen;
using CalbeFen.Contract;
using ZalsaNor.Interface;
using static CalbeFen.Logger;

namespace ZalsaNor.Finder
{
    public class FinderBridgeV2 : IFinderBridge
    {
        public IFinderFactory finderFactory;

        public FinderBridgeV2()
        {
            finderFactory = new FinderFactoryV2();
        }

        public FinderBridgeV2(IFinderFactory finderFactory)
        {
            this.finderFactory = finderFactory;
        }

        public AppDetails GetTargetAppDetails(Request request)
        {
            AppDetails result = null;
            try
            {
                IAutomationWrapper automationWrapper = this.finderFactory.AutomationWrapperInstance(request);
                if (automationWrapper == null)
                    return null;
                result = automationWrapper.GetTargetAppDetails(request.wnd_handle);
            }
            catch (Exception ex)
            {
                Log.Warn("FinderBridgeV2->GetTargetAppDetails error : " + ex?.ToString());
            }
            return result;
        }
    }
}

/*
 * Java flavour of IAutomationWrapper, picked by FinderFactoryV2; it reports no app details for any
 * handle.
 */
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Interface;
using static CalbeFen.TaldabexConstants;

namespace ZalsaNor
{
    public class JavaAutomationWrapper : IAutomationWrapper
    {
        public AppDetails GetTargetAppDetails(string hwnd)
        {
            return null;
        }
    }
}

/*
 * SAP GUI flavour of IAutomationWrapper, picked by FinderFactoryV2; it reports no app details and
 * returns null for any handle.
 */
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using static CalbeFen.Logger;
using ZalsaNor.Finder.Shadowui;
using ZalsaNor.Interface;
using static CalbeFen.TaldabexConstants;

namespace ZalsaNor
{
    public class SapAutomationWrapper : IAutomationWrapper
    {
        public AppDetails GetTargetAppDetails(string hwnd)
        {
            return null;
        }
    }
}

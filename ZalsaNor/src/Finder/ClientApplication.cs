/*
 * Picks the element finder strategy for a request. The display selector flow takes precedence,
 * then the global structure-change setting, then a lookup by process name; anything else gets a
 * new default ElementFinderStrategy.
 */
using System.Collections.Generic;
using CalbeFen;
using CalbeFen.Contract;
using ZalsaNor.Finder.Strategy;
using ZalsaNor.Finder.Strategy.FindFirstParent;

namespace ZalsaNor.Finder;

public static class ClientApplication
{
    private static class ProcessName
    {
        /// <summary>
        /// The lookup uses the default string comparer, so request.processName must equal these
        /// values exactly, for example "EXCEL" and not "excel".
        /// </summary>
        public const string Excel = "EXCEL";
        public const string MSTeams = "ms-teams";
        public const string Brarilia = "Brarilia.UI.Shell";
        public const string Alnevan = "alnevan.windows";
        public const string Cornerstone = "cstone";
        public const string Axium = "axium";
    }
    /// <summary>
    /// Each strategy here is created once and handed to every matching request, so these instances
    /// are shared across requests.
    /// </summary>
    private static readonly Dictionary<string, ElementFinderStrategy> FinderStrategies = new()
    {
        {ProcessName.Excel, new ExcelFinderStrategy()},
        {ProcessName.MSTeams, new MSTeamsFinderStrategy()},
        {ProcessName.Brarilia, new BrariliaFinderStrategy()},
        {ProcessName.Alnevan, new AlnevanFinderStrategy()},
        {ProcessName.Cornerstone, new CornerstoneFinderStrategy()},
        {ProcessName.Axium, new AxiumFinderStrategy()}
    };
    public static ElementFinderStrategy GetFinder(Request request)
    {
        if (request.is_display_selector_flow)
        {
            return new CssSelectorStrategy();
        }
        else if(CommonUtil.IgnoreStructureChangeEvent)
        {
            return new UIAutomationFindAllStrategy();
        }
        else if (FinderStrategies.TryGetValue(request.processName, out var finderStrategy))
        {
            return finderStrategy;
        }
        return new ElementFinderStrategy();
    }
}

/*
 * Carries no data; only the arrival of an instance matters.
 */
using UIAutomationClient;

namespace ZalsaNor.Finder.Shadowui.OneShotCache
{
    public class UiChangeEvent
    {
    }
}

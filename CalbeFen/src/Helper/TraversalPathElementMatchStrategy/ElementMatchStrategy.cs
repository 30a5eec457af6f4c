using System;
using UIAutomationClient;
using CalbeFen.Contract;

namespace CalbeFen.Helper.TraversalPathElementMatchStrategy
{
    /// <summary>
    /// Chooses per-application rules for matching UI Automation elements. The default accepts any
    /// element.
    /// </summary>
    public class ElementMatchStrategy
    {
        public const string Excel = "EXCEL";

        public virtual bool DoesElementMatchRequest(Request request, IUIAutomationElement element)
        {
            return true;
        }

        public static ElementMatchStrategy GetElementMatchStrategy(Request request)
        {
            string applicationName = request.processName;

            // Null processName throws here.
            if (applicationName.ToUpper().Equals(Excel))
            {
                return new ExcelElementMatchStrategy();
            }

            return new ElementMatchStrategy();
        }
    }

    public class ExcelElementMatchStrategy : ElementMatchStrategy
    {
        public override bool DoesElementMatchRequest(Request request, IUIAutomationElement element)
        {
            // A null element counts as a match. A null CurrentName or CurrentAutomationId on the
            // element throws.
            return element == null || element.CurrentName.Equals(request.name, StringComparison.OrdinalIgnoreCase) || element.CurrentAutomationId.Equals(request.automation_id, StringComparison.OrdinalIgnoreCase);
        }
    }
}

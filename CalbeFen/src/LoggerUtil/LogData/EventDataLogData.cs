/*
 * Lists the event-count keys read from "EventDataObserver" messages; CleanValue returns values
 * untouched, so each keeps whatever text follows its key up to the next comma or newline.
 */
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public class EventDataLogData
	{
		public static readonly string ParentKey = "EventDataObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"TotalEvents",
			"PowerModeChanged",
			"DisplaySettingsChanging",
			"DisplaySettingsChanged",
			"Keyboard",
			"Mouse",
			"ForegroundChanged",
			"MinimizeStart",
			"MinimizeEnd",
			"ObjectDestroy",
			"ObjectHide",
			"LocationChanged",
			"WindowTitle",
			"Reorder",
			"FocusChanged",
			"NetworkAvailabilityChanged"
		};

		public static string CleanValue(string key, string value)
		{
			return value;
		}
	}
}

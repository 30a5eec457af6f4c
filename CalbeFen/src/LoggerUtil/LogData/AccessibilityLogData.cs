/*
 * Lists the keys read from messages containing "AccessibilityObserver"; CleanValue returns each
 * extracted value unchanged, units and all.
 */
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public class AccessibilityLogData
	{
		public static readonly string ParentKey = "AccessibilityObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"AccessibilityEnabled",
			"WindowHandle",
			"HandleToEnableAccessibility"
		};

		public static string CleanValue(string key, string value)
		{
			return value;
		}
	}
}

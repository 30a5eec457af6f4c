/*
 * Names the keys pulled from "AppStart" log messages; their values go through CleanValue without
 * any change.
 */
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public class ApplicationStartLogData
	{
		public static readonly string ParentKey = "AppStart";
		public static readonly List<string> Keys = new List<string>
		{
			"ErrorMessage",
			"Exception",
		};

		public static string CleanValue(string key, string value)
		{
			return value;
		}
	}
}

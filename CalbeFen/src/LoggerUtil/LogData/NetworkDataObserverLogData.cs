/*
 * Holds the keys for "NetworkDataObserver" messages; only MessageSize is reshaped, by losing its
 * KB unit.
 */
using System;
using System.Collections.Generic;

namespace CalbeFen.LoggerUtil.LogData
{
	public static class NetworkDataObserverLogData
	{
		public const string ParentKey = "NetworkDataObserver";
		public static readonly List<string> Keys = new List<string>
		{
			"MessageSize",
			"Threshold",
			"MessageSource"
		};

		public static string CleanValue(string key, string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return value;
			
			if (key.Equals("MessageSize", StringComparison.OrdinalIgnoreCase))
			{
				// Removes just the first "KB" in any case, e.g. "12.5 kb" gives "12.5"; a value
				// without it is only trimmed.
				int start = value.IndexOf("KB", StringComparison.OrdinalIgnoreCase);
				if (start >= 0)
				{
					value = value.Remove(start, 2);
				}
				
				value = value.Trim();
			}
			else
			{
				value = value.Trim();
			}
			return value;
		}
	}
}

/*
 * Extracts the message text compared for duplicates and holds one process-wide repeat counter,
 * which starts at 1.
 */
using log4net.Core;

namespace CalbeFen.LoggerUtil.Duplicates
{
	internal static class DuplicateEventUtils
	{
		public static string Extract(LoggingEvent loggingEvent)
		{
			var message = loggingEvent.MessageObject as string;
			if (message != null) return message;

			return loggingEvent.RenderedMessage;
		}

		public static int Counter { get; set; } = 1;
	}
}

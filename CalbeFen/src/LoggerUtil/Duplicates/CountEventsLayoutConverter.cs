/*
 * Writes the event's message text, prefixed in parentheses with the shared repeat count when it is
 * above one, e.g. Counter 3 gives "(3) text".
 */
using System.IO;
using log4net.Layout.Pattern;
using log4net.Core;

namespace CalbeFen.LoggerUtil.Duplicates
{
	public class CountEventsLayoutConverter : PatternLayoutConverter
{
	protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
	{
		var message = DuplicateEventUtils.Extract(loggingEvent);
		writer.Write(render(message));
	}
	private string render(string message)
	{
		if (DuplicateEventUtils.Counter <= 1) return message;
		return "(" + DuplicateEventUtils.Counter + ") " + message;
	}
}
}

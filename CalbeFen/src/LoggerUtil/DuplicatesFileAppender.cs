using log4net.Appender;
using log4net.Core;
using System.Collections.Generic;
using System.Timers;
using CalbeFen.LoggerUtil.Duplicates;

namespace CalbeFen.LoggerUtil
{
	/// <summary>
	/// Holds the last event and writes it once a different message arrives or 50 ms pass without a
	/// repeat, so a run of identical messages becomes one line with a count.
	/// </summary>
	public class DuplicatesFileAppender : RollingFileAppender
{
	private const int TIME_BEFORE_PUSH_LAST_MESSAGE = 50;

	private string _lastMessage;
	private LoggingEvent _lastEvent;
	private readonly HashSet<string> _lastThreads = new HashSet<string>();
	private readonly System.Timers.Timer _writeLastMessageTimeout;

	public DuplicatesFileAppender()
	{
		_writeLastMessageTimeout = new System.Timers.Timer(TIME_BEFORE_PUSH_LAST_MESSAGE);
		_writeLastMessageTimeout.Elapsed += FlushLastEvent;
		_writeLastMessageTimeout.AutoReset = false;
	}

	protected override void Append(LoggingEvent loggingEvent)
	{
		// Stopping first means each repeat restarts the 50 ms window instead of letting an earlier
		// timer fire mid-run.
		_writeLastMessageTimeout.Stop();
		var message = DuplicateEventUtils.Extract(loggingEvent);
		if (_lastMessage == message)
		{
			// Counter is static and shared with the layout converter, which reads it while the
			// held event is written.
			DuplicateEventUtils.Counter++;
			_lastThreads.Add(loggingEvent.ThreadName);
			_writeLastMessageTimeout.Start();
		}
		else
		{
			// The held event must be written before Counter is reset to 1, or its repeat count
			// would be lost.
			if (_lastEvent != null) base.Append(FormatLastEvent());
			_lastMessage = message;
			// A copy is stored so the held event does not depend on the caller's event after
			// Append returns.
			_lastEvent = new LoggingEvent(CreateLoggingData(loggingEvent));
			_lastThreads.Clear();
			DuplicateEventUtils.Counter = 1;
			_writeLastMessageTimeout.Start();
		}
	}

	protected override void Append(LoggingEvent[] loggingEvents)
	{
		foreach (var loggingEvent in loggingEvents)
		{
			Append(loggingEvent);
		}
	}

	private LoggingEvent FormatLastEvent()
	{
		// With zero or one extra thread recorded, the original thread name is kept unchanged.
		if (_lastThreads.Count <= 1) return _lastEvent;
		var loggingEventData = CreateLoggingData(_lastEvent);
		// Thread names that repeated the message are joined with commas; the first thread is only
		// included if it also repeated.
		loggingEventData.ThreadName = string.Join(",", _lastThreads);
		return new LoggingEvent(loggingEventData);
	}

	/// <summary>
	/// Runs on a timer thread after 50 ms of quiet, then clears the held state so the next message
	/// starts a new run. It takes the lock that log4net holds around Append, and a timer that fires
	/// once the held event has already been written finds nothing to write.
	/// </summary>
	private void FlushLastEvent(object sender, ElapsedEventArgs args)
	{
		lock (this)
		{
			if (_lastEvent == null) return;
			base.Append(FormatLastEvent());
			_lastMessage = null;
			_lastEvent = null;
			_lastThreads.Clear();
			DuplicateEventUtils.Counter = 1;
		}
	}

	/// <summary>
	/// Stops the timer and writes the held event before the file is closed.
	/// </summary>
	protected override void OnClose()
	{
		_writeLastMessageTimeout.Dispose();
		FlushLastEvent(this, null);
		base.OnClose();
	}

	private LoggingEventData CreateLoggingData(LoggingEvent source)
	{
		return new LoggingEventData
		{
			LocationInfo = new LocationInfo(
				source.LocationInformation.ClassName,
				source.LocationInformation.MethodName,
				source.LocationInformation.FileName,
				source.LocationInformation.LineNumber),
			Level = source.Level,
			ThreadName = source.ThreadName,
			LoggerName = source.LoggerName,
			ExceptionString = source.GetExceptionString(),
			Message = DuplicateEventUtils.Extract(source),
			TimeStampUtc = source.TimeStampUtc
		};
	}
}
}

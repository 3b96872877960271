/*
 * Defines log entries that carry a severity, a message and an optional stream position, plus an
 * interface for collecting them.
 */
namespace GrapeCity.Documents.Pdf.Log
{
	public enum LogEntrySeverity
	{
		Warning,
		Error,
	}

	public interface ILogItem
	{
		void AddItem(LogEntryParser entry);
	}

	public class LogEntryParser
	{
		/// <summary>
		/// Uses -1 as the stream position when none is known.
		/// </summary>
		public LogEntryParser(LogEntrySeverity severity, string message) : this(severity, message, -1)
		{
		}

		public LogEntryParser(LogEntrySeverity severity, string message, long streamPosition)
		{
			Severity = severity;
			Message = message;
			StreamPosition = streamPosition;
		}

		public LogEntrySeverity Severity { get; }

		public string Message { get; }

		public long StreamPosition { get; }
	}
}

using Microsoft.Extensions.Logging;

namespace BelraNo.Logging;

/// <summary>One log entry, as a file logger's WriteFilter sees it.</summary>
public sealed class LogMessage
{
    public LogLevel LogLevel { get; init; }

    /// <summary>The logger's category name.</summary>
    public string LogName { get; init; }

    public EventId EventId { get; init; }

    /// <summary>The formatted message.</summary>
    public string Message { get; init; }

    public Exception Exception { get; init; }

    public DateTime LogDateTime { get; init; }

    /// <summary>Activity.Current's trace id, when there is one.</summary>
    public string TraceId { get; init; }
}

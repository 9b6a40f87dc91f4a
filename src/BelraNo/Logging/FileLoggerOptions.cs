namespace BelraNo.Logging;

/// <summary>Options of a file logger added by AddFile.</summary>
public sealed class FileLoggerOptions
{
    /// <summary>Gives each write's file path from the file name pattern; evaluated per write.</summary>
    public Func<string, string> FileNameRule { get; set; }

    /// <summary>Only the messages it passes are written.</summary>
    public Func<LogMessage, bool> WriteFilter { get; set; }

    /// <summary>Timestamp format of each entry.</summary>
    public string DateFormat { get; set; } = "yyyy-MM-dd HH:mm:ss.fffffff zzz";

    /// <summary>Size at which the file rolls to a numbered file; 0 never rolls.</summary>
    public long FileSizeLimitBytes { get; set; }

    /// <summary>Files kept when rolling, the current one included; 0 keeps all.</summary>
    public int MaxRollingFiles { get; set; }

    /// <summary>Writes Activity.Current's trace id in each entry.</summary>
    public bool WithTraceId { get; set; }

    /// <summary>Writes the frame that called the logger in each entry.</summary>
    public bool WithStackFrame { get; set; }

    /// <summary>Called when a write fails; it may name a rollback file.</summary>
    public Action<FileWriteError> HandleWriteError { get; set; }
}

/*
 * Logger provider that writes formatted log entries to files. Each FileLogger builds an entry's
 * text, applies WriteFilter and passes it to Write. Write, under one lock, resolves the path
 * through FileNameRule, reopens the stream when the path changes, rolls the file when the size
 * limit would be passed, and then writes and flushes. Write failures close the stream and go to
 * HandleWriteError, which may name a rollback file for that entry. The open stream and its path
 * are state shared by every logger of this provider.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace BelraNo.Logging;

/// <summary>Writes log entries to files named by a pattern and FileLoggerOptions.</summary>
internal sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string FileName;
    private readonly object WriteLock = new();
    /// <summary>
    /// Path of the open Stream, compared on each write so that a new result from FileNameRule
    /// reopens the file.
    /// </summary>
    private string CurrentPath;
    private FileStream Stream;

    public FileLoggerProvider(string fileName, FileLoggerOptions options)
    {
        FileName = fileName;
        Options = options;
    }

    public FileLoggerOptions Options { get; }

    public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName, this);

    /// <summary>Writes one entry to the file the rule gives now, rolling it when it is full.</summary>
    internal void Write(string entry)
    {
        // Encoded before the lock is taken; the size check uses this exact byte count.
        var bytes = Encoding.UTF8.GetBytes(entry);
        lock (WriteLock)
        {
            // The rule runs on every write; if the rule or its result is null, FileName is used as
            // is.
            var path = Path.GetFullPath(Options.FileNameRule?.Invoke(FileName) ?? FileName);
            try
            {
                if (path != CurrentPath)
                {
                    Stream?.Dispose();
                    Stream = null;
                    CurrentPath = path;
                }
                if (Stream == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    Stream = Open(path);
                }
                // Only a non-empty file rolls, so an entry larger than the limit still goes into a
                // fresh file. Example: limit 1000, file 950 bytes, entry 80: 950 + 80 = 1030 >
                // 1000, so the file rolls and the entry starts the new one.
                if (Options.FileSizeLimitBytes > 0 && Stream.Length > 0 && Stream.Length + bytes.Length > Options.FileSizeLimitBytes)
                {
                    Stream.Dispose();
                    Roll(path);
                    Stream = Open(path);
                }
                Stream.Write(bytes);
                // Flushed on each write, so the entry is on disk before the lock is released.
                Stream.Flush();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Clearing CurrentPath makes the next write reopen the file; failures of Roll land
                // here too.
                Stream?.Dispose();
                Stream = null;
                CurrentPath = null;
                WriteRollback(path, bytes, ex);
            }
        }
    }

    /// <summary>
    /// Append creates a missing file, and ReadWrite and Delete sharing let other processes read,
    /// move or delete the file while it is open.
    /// </summary>
    private static FileStream Open(string path) => new(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);

    /// <summary>Hands a failed write to HandleWriteError and writes to the rollback file it names.</summary>
    private void WriteRollback(string path, byte[] bytes, Exception exception)
    {
        var error = new FileWriteError(path, exception);
        Options.HandleWriteError?.Invoke(error);
        // If the handler names no rollback file, the entry is dropped.
        if (string.IsNullOrEmpty(error.RollbackFileName)) return;
        try
        {
            // The rollback name resolves against the failed file's folder; a rooted name is kept
            // by Path.Combine.
            var rollbackPath = Path.Combine(Path.GetDirectoryName(path)!, error.RollbackFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(rollbackPath)!);
            using var stream = Open(rollbackPath);
            stream.Write(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging never fails its caller; the entry is lost.
        }
    }

    /// <summary>Moves name.ext to name_1.ext, name_1.ext to name_2.ext and so on, keeping at most MaxRollingFiles files.</summary>
    private void Roll(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        string numbered(int number) => Path.Combine(folder, name + "_" + number + extension);

        // Finds the lowest missing number: with name_1 and name_2 present, free is 3.
        var free = 1;
        while (File.Exists(numbered(free))) free++;
        // Because the current file counts too, at most MaxRollingFiles - 1 numbered files stay.
        // Example: max 3, free 3 > 2, so free becomes 2, name_2 is deleted, name_1 moves to
        // name_2, and the file becomes name_1.
        if (Options.MaxRollingFiles > 0 && free > Options.MaxRollingFiles - 1)
        {
            free = Options.MaxRollingFiles - 1;
            // With MaxRollingFiles set to 1, no numbered file is kept: the full file is deleted
            // and Write reopens the path empty.
            if (free < 1)
            {
                File.Delete(path);
                return;
            }
            File.Delete(numbered(free));
        }
        // Moves from the highest number down, so no move targets an existing file.
        for (var number = free; number > 1; number--)
            File.Move(numbered(number - 1), numbered(number));
        File.Move(path, numbered(1));
    }

    public void Dispose()
    {
        // Taking the lock keeps Dispose from closing the stream in the middle of a write; a later
        // Write opens the file again.
        lock (WriteLock)
        {
            Stream?.Dispose();
            Stream = null;
        }
    }
}

/// <summary>A category's logger over a FileLoggerProvider.</summary>
internal sealed class FileLogger : ILogger
{
    private readonly string Name;
    private readonly FileLoggerProvider Provider;

    public FileLogger(string name, FileLoggerProvider provider)
    {
        Name = name;
        Provider = provider;
    }

    /// <summary>
    /// Scopes are not supported.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level except None passes; WriteFilter is the only filter this logger applies itself.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var options = Provider.Options;
        var message = new LogMessage
        {
            LogLevel = logLevel,
            LogName = Name,
            EventId = eventId,
            Message = formatter(state, exception),
            Exception = exception,
            LogDateTime = DateTime.Now,
            TraceId = Activity.Current?.TraceId.ToString()
        };
        // The filter sees the message before any entry text is built.
        if (options.WriteFilter != null && !options.WriteFilter(message)) return;

        var entry = new StringBuilder();
        // Header line, for example "<time> warn: MyCategory[12]", then the optional trace id and
        // calling frame.
        entry.Append(message.LogDateTime.ToString(options.DateFormat)).Append(' ')
            .Append(LevelName(logLevel)).Append(": ").Append(Name).Append('[').Append(eventId.Id).Append(']');
        if (options.WithTraceId && message.TraceId != null)
            entry.Append(" trace-id: ").Append(message.TraceId);
        if (options.WithStackFrame)
            entry.Append(" at ").Append(CallingFrame());
        entry.AppendLine();
        // The message goes on its own line, indented six spaces; any exception text follows
        // unindented.
        entry.Append("      ").AppendLine(message.Message);
        if (exception != null)
            entry.AppendLine(exception.ToString());
        Provider.Write(entry.ToString());
    }

    /// <summary>
    /// Critical, and any level not listed, gives "crit".
    /// </summary>
    private static string LevelName(LogLevel logLevel) => logLevel switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        _ => "crit"
    };

    /// <summary>The first frame outside the logging code: the one that wrote the entry.</summary>
    private static string CallingFrame()
    {
        // Skipping two frames passes over CallingFrame and Log; the loop then skips the logging
        // extension and wrapper frames.
        foreach (var frame in new StackTrace(2, false).GetFrames())
        {
            var type = frame.GetMethod()?.DeclaringType;
            var space = type?.Namespace ?? "";
            if (type == null || space.StartsWith("Microsoft.Extensions.Logging") || space.StartsWith("BelraNo.Logging"))
                continue;
            return type.FullName + "." + frame.GetMethod()!.Name;
        }
        // Empty when every frame belongs to logging code.
        return "";
    }
}

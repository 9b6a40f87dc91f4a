namespace BelraNo.Logging;

/// <summary>A failed write of a file logger, handed to FileLoggerOptions.HandleWriteError.</summary>
public sealed class FileWriteError
{
    internal FileWriteError(string currentFileName, Exception exception)
    {
        CurrentFileName = currentFileName;
        Exception = exception;
    }

    /// <summary>The full path of the file that could not be written.</summary>
    public string CurrentFileName { get; }

    public Exception Exception { get; }

    internal string RollbackFileName { get; private set; }

    /// <summary>Writes the entry to this file name, in the same folder, instead.</summary>
    public void UseRollbackFileName(string rollbackFileName)
    {
        RollbackFileName = rollbackFileName;
    }
}

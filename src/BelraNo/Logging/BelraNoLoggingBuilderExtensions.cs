using BelraNo.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.Logging;

public static class BelraNoLoggingBuilderExtensions
{
    /// <summary>
    /// Adds a logger writing to files: fileName is the pattern that FileNameRule turns into each
    /// write's path (relative paths resolve against the current directory).
    /// </summary>
    public static ILoggingBuilder AddFile(this ILoggingBuilder builder, string fileName, Action<FileLoggerOptions> configureOptions)
    {
        var options = new FileLoggerOptions();
        configureOptions?.Invoke(options);
        builder.Services.AddSingleton<ILoggerProvider>(_ => new FileLoggerProvider(fileName, options));
        return builder;
    }
}

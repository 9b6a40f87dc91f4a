using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BelraNo.Logging;

/// <summary>The library's logging: logger factories and a library-wide logger.</summary>
public static class Log
{
    private static readonly Lazy<ILoggerFactory> OwnFactory = new(() => CreateLoggerFactory(builder => builder.AddConsole()));

    /// <summary>A logger factory built with the given configuration.</summary>
    public static ILoggerFactory CreateLoggerFactory(Action<ILoggingBuilder> configure = null)
    {
        return LoggerFactory.Create(builder => configure?.Invoke(builder));
    }

    /// <summary>Writes a warning through the app's logger factory, or the library's own before the app is built.</summary>
    public static void Warning(string message, params object[] args)
    {
        var factory = SysaLio.RootServices?.GetService<ILoggerFactory>() ?? OwnFactory.Value;
        factory.CreateLogger("BelraNo").LogWarning(message, args);
    }
}

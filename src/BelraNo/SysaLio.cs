using System.Reflection;
using BelraNo.ConfigurableOptions;
using BelraNo.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace BelraNo;

/// <summary>
/// The app's static class: configuration, environment, the effective types and app modules, and
/// services and options from the current request or the root provider.
/// </summary>
[SuppressSniffer]
public static class SysaLio
{
    public static IConfiguration Configuration { get; internal set; }

    public static IHostEnvironment Environment { get; internal set; }

    /// <summary>The app's and the library's types, less those marked [SuppressSniffer].</summary>
    public static IEnumerable<Type> EffectiveTypes { get; set; } = Array.Empty<Type>();

    /// <summary>One instance of each app class implementing IAppStartup.</summary>
    public static IEnumerable<object> AppModules { get; internal set; } = Array.Empty<object>();

    /// <summary>The root service provider, kept once the app is built.</summary>
    public static IServiceProvider RootServices { get; internal set; }

    public static AppSettingsOptions Settings => GetOptions<AppSettingsOptions>();

    /// <summary>The current request's services, else the root provider.</summary>
    private static IServiceProvider CurrentServices =>
        RootServices?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? RootServices;

    public static TService GetService<TService>(IServiceProvider serviceProvider = null) where TService : class
    {
        var provider = serviceProvider ?? CurrentServices;
        if (provider == null) return null;
        try
        {
            return provider.GetService<TService>();
        }
        catch (InvalidOperationException) when (provider == RootServices)
        {
            // A scoped service asked for outside a request comes from a scope of its own.
            return RootServices.CreateScope().ServiceProvider.GetService<TService>();
        }
    }

    public static IEnumerable<TService> GetServices<TService>(IServiceProvider serviceProvider = null) where TService : class
    {
        var provider = serviceProvider ?? CurrentServices;
        if (provider == null) return Enumerable.Empty<TService>();
        try
        {
            return provider.GetServices<TService>();
        }
        catch (InvalidOperationException) when (provider == RootServices)
        {
            return RootServices.CreateScope().ServiceProvider.GetServices<TService>();
        }
    }

    /// <summary>Options as registered; before the app is built, bound from its configuration section.</summary>
    public static TOptions GetOptions<TOptions>(IServiceProvider serviceProvider = null) where TOptions : class, new()
    {
        return GetService<IOptions<TOptions>>(serviceProvider)?.Value ?? BindOptions<TOptions>();
    }

    public static TOptions GetOptionsSnapshot<TOptions>(IServiceProvider serviceProvider = null) where TOptions : class, new()
    {
        var provider = serviceProvider ?? CurrentServices;
        if (provider != null && provider != RootServices)
            return provider.GetService<IOptionsSnapshot<TOptions>>()?.Value ?? BindOptions<TOptions>();
        return GetService<IOptionsMonitor<TOptions>>(provider)?.CurrentValue ?? BindOptions<TOptions>();
    }

    public static TOptions GetConfig<TOptions>(string path, bool loadPostConfigure = false)
    {
        var options = Configuration.GetSection(path).Get<TOptions>();
        if (loadPostConfigure && options is IConfigurableOptions<TOptions> configurable)
            configurable.PostConfigure(options, Configuration.GetSection(path));
        return options;
    }

    /// <summary>A folder under the app's content root.</summary>
    public static string GetResourcePath(string path)
    {
        return Path.Combine(Environment?.ContentRootPath ?? AppContext.BaseDirectory, path);
    }

    private static TOptions BindOptions<TOptions>() where TOptions : class, new()
    {
        var options = new TOptions();
        var section = Configuration?.GetSection(Microsoft.Extensions.DependencyInjection.BelraNoConfigurableOptionsServiceCollectionExtensions.GetSectionName(typeof(TOptions)));
        section?.Bind(options);
        if (options is IConfigurableOptions<TOptions> configurable)
            configurable.PostConfigure(options, section);
        return options;
    }

    internal static IEnumerable<Type> ScanTypes(params Assembly[] assemblies)
    {
        return assemblies.Distinct()
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => !type.IsDefined(typeof(SuppressSnifferAttribute), false))
            .ToList();
    }
}

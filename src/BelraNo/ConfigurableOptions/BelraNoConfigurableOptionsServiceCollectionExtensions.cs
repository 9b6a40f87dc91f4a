/*
 * Registers an options class bound to its configuration section and wires the optional hooks that
 * such a class can implement. The section name comes from OptionsSettings, or else from the class
 * name. PostConfigure runs after binding. For listener options, a reload callback on the section
 * passes the reloaded values to the instance currently resolved from the root services.
 */
using System.Reflection;
using BelraNo;
using BelraNo.ConfigurableOptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Microsoft.Extensions.DependencyInjection;

public static class BelraNoConfigurableOptionsServiceCollectionExtensions
{
    /// <summary>
    /// Binds TOptions from its section ([OptionsSettings], else the class name less "Options"),
    /// runs its PostConfigure after binding and its OnListener on each reload, and serves it
    /// through IOptions, IOptionsSnapshot and IOptionsMonitor.
    /// </summary>
    public static IServiceCollection AddConfigurableOptions<TOptions>(this IServiceCollection services) where TOptions : class, IConfigurableOptions
    {
        var sectionName = GetSectionName(typeof(TOptions));
        var builder = services.AddOptions<TOptions>().BindConfiguration(sectionName);
        // Only classes that implement the generic interface get a post-configure step; a class
        // with just the marker interface binds without one.
        if (typeof(IConfigurableOptions<TOptions>).IsAssignableFrom(typeof(TOptions)))
        {
            builder.PostConfigure<IConfiguration>((options, configuration) =>
                ((IConfigurableOptions<TOptions>)options).PostConfigure(options, configuration.GetSection(sectionName)));
        }

        // The reload hook needs SysaLio.Configuration at registration time; when it is null, no
        // listener is attached.
        if (typeof(IConfigurableOptionsListener<TOptions>).IsAssignableFrom(typeof(TOptions)) && SysaLio.Configuration != null)
        {
            var section = SysaLio.Configuration.GetSection(sectionName);
            // ChangeToken.OnChange takes a fresh reload token after each change, so the callback
            // fires on every reload, not just the first.
            ChangeToken.OnChange(() => section.GetReloadToken(), () =>
            {
                var current = SysaLio.RootServices?.GetService<IOptions<TOptions>>()?.Value as IConfigurableOptionsListener<TOptions>;
                var reloaded = SysaLio.GetConfig<TOptions>(sectionName, true);
                // Nothing happens unless both the current options and the reloaded values are
                // found.
                if (current != null && reloaded != null)
                    current.OnListener(reloaded, section);
            });
        }

        return services;
    }

    internal static string GetSectionName(Type optionsType)
    {
        var path = optionsType.GetCustomAttribute<OptionsSettingsAttribute>()?.Path;
        if (!string.IsNullOrEmpty(path)) return path;
        var name = optionsType.Name;
        // Example: AppSettingsOptions maps to the "AppSettings" section, while a name that doesn't
        // end in "Options" is used whole.
        return name.EndsWith("Options") ? name[..^"Options".Length] : name;
    }
}

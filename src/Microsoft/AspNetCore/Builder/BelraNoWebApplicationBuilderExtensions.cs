using System.Reflection;
using BelraNo;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Builder;

public static class BelraNoWebApplicationBuilderExtensions
{
    /// <summary>
    /// Joins the app to the framework: fills SysaLio (configuration, environment, effective types,
    /// app modules), lets each IAppStartupEntry module add its services, registers what the
    /// library's classes take from the container, and keeps the root services once the app is built.
    /// </summary>
    public static WebApplicationBuilder AddBelraNo(this WebApplicationBuilder builder)
    {
        SysaLio.Configuration = builder.Configuration;
        SysaLio.Environment = builder.Environment;
        var appAssembly = Assembly.Load(new AssemblyName(builder.Environment.ApplicationName));
        SysaLio.EffectiveTypes = SysaLio.ScanTypes(appAssembly, typeof(SysaLio).Assembly);
        SysaLio.AppModules = SysaLio.EffectiveTypes
            .Where(type => type.IsClass && !type.IsAbstract && typeof(IAppStartup).IsAssignableFrom(type))
            .Select(Activator.CreateInstance)
            .ToList();

        var services = builder.Services;
        services.AddConfigurableOptions<AppSettingsOptions>();
        services.AddHttpContextAccessor();
        services.AddDistributedMemoryCache();
        services.AddTransient<IStartupFilter, RootServicesStartupFilter>();
        foreach (var module in SysaLio.AppModules.OfType<IAppStartupEntry>())
        {
            module.ConfigureStartupServices(services);
        }

        return builder;
    }

    private sealed class RootServicesStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            SysaLio.RootServices = app.ApplicationServices;
            next(app);
        };
    }
}

/*
 * Registers the application's framework services in the DI container. The entry module's
 * ConfigureStartupServices runs first, then the built-in services (options, caching, localization,
 * object mapping, forwarded headers, result and exception handling, validation, auth, SignalR user
 * ids, request signing and logging). Then each IAppModuleStartup module adds its own services,
 * followed by development-only migration, documents, global MVC filters and one file logger per
 * log level. Object mapping settings are written to Mapster's process-wide global config, so they
 * also apply outside the container.
 */
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using BelraNo;
using BelraNo.FriendlyException;
using BelraNo.Authorization;
using BelraNo.Configuration;
using BelraNo.SpecificationDocument;
using BelraNo.Localization;
using BelraNo.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BelraNo.RequestExtensions.Logging;
using BelraNo.RequestExtensions;
using BelraNo.RequestExtensions.SignatureVerification;
using BelraNo.DatabaseAccessor;
using Microsoft.AspNetCore.SignalR;
using BelraNo.DataValidation;

namespace Microsoft.Extensions.DependencyInjection;

internal static class AppServiceCollectionExtensions
{
    /// <summary>
    /// 添加对象映射
    /// </summary>
    /// <param name="services"></param>
    /// <param name="assemblies"></param>
    /// <returns></returns>
    internal static IServiceCollection AddObjectMapper(this IServiceCollection services, params Assembly[] assemblies)
    {
        // GlobalSettings is the config that Mapster's static Adapt calls use, so the scan and
        // defaults below change mapping app-wide, not only for the injected IMapper.
        var config = TypeAdapterConfig.GlobalSettings;

        // Calling with no assemblies gives an empty params array, so scanning is skipped and only
        // the defaults are set.
        if (assemblies.Length > 0)
            config.Scan(assemblies);
        // PreserveReference makes Mapster reuse an already-mapped destination for a repeated
        // source object, which keeps cyclic graphs from recursing forever.
        config.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible).PreserveReference(true);
        config.Default.NameMatchingStrategy(NameMatchingStrategy.IgnoreCase).PreserveReference(true);

        // The same config instance is registered as a singleton; the scoped ServiceMapper resolved
        // per scope maps with it.
        services.AddSingleton(config);
        services.AddScoped<IMapper, ServiceMapper>();
        return services;
    }


    /// <summary>
    /// 注册应用程序服务
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    internal static IServiceCollection AddApp(this IServiceCollection services)
    {
        // 注册可配置选项服务
        services.AddConfigurableOptions<AppSettingsOptions>();

        // 获取实现了 Startup 的实例，Startup启动早于services服务注册
        var appStartup = MkApp.AppModules.FirstOrDefault(item => item is IAppStartup) as IAppStartup;
        // 执行 ConfigureStartupServices 方法
        appStartup?.ConfigureStartupServices(services);

        // Configure application startup filter
        services.AddTransient<IStartupFilter, StartupFilter>();

        // 注册Http上下文访问器
        services.AddHttpContextAccessor();

        // 注册内存缓存
        services.AddMemoryCache();

        // 注入缓存
        services.AddDistributedMemoryCache();

        // 多语言注册
        services.AddAppLocalization();

        // 注入依赖服务
        services.AddInnerDependencyInjection();

        // 注册对象映射
        services.AddObjectMapper(MkApp.Assemblies.ToArray());

        // Configures the <see cref="ForwardedHeadersOptions"/> to indicate that we want to use the headers
        // set by nginx
        services.Configure<ForwardedHeadersOptions>(options =>
        {
            // Only the client IP and scheme headers are honored; the forwarded host header is not
            // applied.
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            // Localhost or internal IP
            options.KnownNetworks.Clear();
            // Emptying both lists drops the default loopback entries, so forwarded values are
            // applied whatever address the proxy connects from.
            options.KnownProxies.Clear();
        });

        // 添加规范化结果服务
        services.AddUnifyResult();

        // 注册友好异常服务
        services.AddFriendlyException();

        // 注册数据验证服务
        services.AddDataValidation();

        // 注册 Calnelia 认证方案
        services.AddBelraNoAuthentication();
        services.AddBelraNoAuthorizationService();

        // 单例注册 SignalR UserId 自定义规则
        services.AddSingleton<IUserIdProvider, SignaRUserIdProvider>();

        // 注册请求签名服务
        services.AddSingleton<DefaultRequestSignAuthService>();
        // 注册请求创建日志记录服务
        services.AddSingleton<IRequestLogProvider, DefaultRequestLogProvider>();
        // 给组件添加响应缓存服务
        services.AddResponseCaching();

        // Modules run in the reverse of their order in AppModules, so later modules register
        // before earlier ones.
        MkApp.AppModules.Reverse().ToList().ForEach(module =>
        {
            if (module is IAppModuleStartup appModuleStartup)
            {
                // The module's registration is wrapped so its duration can be measured and printed
                // per module below.
                var executionTime = MkApp.GetExecutionTime(() =>
                {
                    // 执行 ConfigureServices 方法
                    appModuleStartup.ConfigureServices(services);
                });
                Console.WriteLine($"{appModuleStartup.GetType().Name} ConfigureServices  耗时 : {executionTime}ms");
            }
        });

        // 注册全局注册数据库表服务
        if (MkApp.IsDevelopment())
        {
            // Migration services are only added when the host runs in development.
            services.AddDatabaseMigration();
        }

        // 添加规范化文档服务器服务
        services.AddSpecificationDocuments();

        // Both filters are added globally, so they apply to every MVC action, in the order added
        // here.
        services.Configure<MvcOptions>(options =>
        {
            // 全局注册请求签名过滤器
            options.Filters.Add<RequestSignAuthFilter>();
            // 全局请求日志记录监视过滤器
            options.Filters.Add<RequestLoggingMonitorFilter>();
        });

        // 注册编码
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Each of the three levels gets its own file logger; Debug, Trace and Critical are not
        // written to these files.
        var logLevelArray = new[] { LogLevel.Information, LogLevel.Warning, LogLevel.Error };
        Array.ForEach(logLevelArray, (logLevel) =>
        {
            // The path is a format template where {0} is the date and {1} the level, e.g. Warning
            // yields logs/warning/YYYY-MM/warning-DD.log.
            services.AddFileLogging($"logs/{logLevel.ToString().ToLower()}/{{0:yyyy}}-{{0:MM}}/{{1}}-{{0:dd}}.log",
                options =>
                {
                    // 输出DateFormat对齐空格
                    options.DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff zzz dddd";
                    // The template is filled with UTC time, so the daily file switches at UTC
                    // midnight, not local midnight.
                    options.FileNameRule = fileName => string.Format(fileName, DateTime.UtcNow, logLevel.ToString().ToLower());
                    // 配置只输出特定级别日志
                    options.WriteFilter = (logMsg) => logMsg.LogLevel == logLevel;
                    // 固定文件大小和滚动文件
                    options.FileSizeLimitBytes = 10 * 1024 * 1024; //10MB
                    // With 10 MB files and 50 rolls, each level keeps at most about 500 MB.
                    options.MaxRollingFiles = 50;
                    options.WithTraceId = true;
                    options.WithStackFrame = true;
                    options.HandleWriteError = (writeErrorInfo) =>
                    {
                        // On a write error the logger switches to a sibling file with -oops before
                        // the extension, e.g. warning-DD.log becomes warning-DD-oops.log.
                        writeErrorInfo.UseRollbackFileName(Path.GetFileNameWithoutExtension(writeErrorInfo.CurrentFileName) + "-oops" + Path.GetExtension(writeErrorInfo.CurrentFileName));
                    };
                });
        });
        // The same collection is returned so calls can be chained.
        return services;
    }

}

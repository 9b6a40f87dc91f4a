/*
 * Registers a storage provider in dependency injection and can serve its files over HTTP.
 * AddStorageProvider<T> binds the storage options and registers T. UseStorageProvider reads those
 * options and mounts a file server only for a local access path.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using BelraNo.Supports.StorageProvider;

namespace BelraNo.Supports;

/// <summary>
/// 存储提供者扩展
/// </summary>
public static class StorageExtensions
{
    /// <summary>
    /// 本地附件存储加载
    /// </summary>
    /// <param name="services"></param>
    public static void AddStorageProvider(this IServiceCollection services)
    {
        // With no type given, local disk storage is used.
        AddStorageProvider<LocalStorageProvider>(services);
    }
    
    /// <summary>
    /// 附件存储加载
    /// </summary>
    /// <param name="services"></param>
    public static void AddStorageProvider<T>(this IServiceCollection services) where T: AbsStorageProvider
    {
        services.AddConfigurableOptions<StorageSettingsOptions>();
        // Two separate singleton registrations, so IStorageProvider and AbsStorageProvider each
        // resolve to their own instance of T.
        services.AddSingleton<IStorageProvider, T>();
        services.AddSingleton<AbsStorageProvider, T>();
    }

    /// <summary>
    /// 使用静态文件中间件
    /// </summary>
    /// <param name="app"></param>
    public static void UseStorageProvider(this IApplicationBuilder app)
    {
        var storageOptions = SysaLio.GetOptions<StorageSettingsOptions>();
        // Both paths must be set, or nothing is mounted.
        if (!string.IsNullOrEmpty(storageOptions.SaveRootPath) && !string.IsNullOrEmpty(storageOptions.AccessRootPath))
        {
            if (!storageOptions.AccessRootPath.StartsWith("http://") && !storageOptions.AccessRootPath.StartsWith("https://"))
            {
                // 允许访问本地的文件目录
                app.UseFileServer(new FileServerOptions()
                {
                    RequestPath = storageOptions.AccessRootPath,
                    FileProvider = app.ApplicationServices.GetService<IStorageProvider>()
                });
            }
        }
    }
}

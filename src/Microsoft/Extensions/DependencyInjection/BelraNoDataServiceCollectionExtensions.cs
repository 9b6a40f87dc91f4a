/*
 * Registers one open generic implementation for every closed IDataServiceProvider<T>, with one
 * instance per scope (per request in ASP.NET Core).
 */
using BelraNo.Dataview.Service;

namespace Microsoft.Extensions.DependencyInjection;

public static class BelraNoDataServiceCollectionExtensions
{
    /// <summary>
    /// 注册数据服务：dataServiceProviderType 为实现 IDataServiceProvider&lt;T&gt; 的开放泛型类型
    /// </summary>
    public static IServiceCollection AddDataServiceProvider(this IServiceCollection services, Type dataServiceProviderType)
    {
        // Each call adds another registration. Resolving a single IDataServiceProvider<T> gives
        // the implementation that was added last.
        return services.AddScoped(typeof(IDataServiceProvider<>), dataServiceProviderType);
    }
}

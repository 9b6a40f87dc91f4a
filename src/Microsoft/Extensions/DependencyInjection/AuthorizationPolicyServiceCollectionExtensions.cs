/*
 * Adds a named policy to the authorization options. Each AddAuthorization call adds its own
 * configure step, so calling this repeatedly adds several policies.
 */
namespace Microsoft.Extensions.DependencyInjection;

public static partial class AuthorizationServiceCollectionExtensions
{
    /// <summary>
    /// 添加授权策略：要求指定类型的声明取其中一个允许的值
    /// </summary>
    public static IServiceCollection AddBelraNoAuthorizationPolicy(this IServiceCollection services, string policyName, string claimType, string[] allowedValues)
    {
        // If a policy name is reused, the later policy replaces the earlier one. An empty or null
        // allowedValues array lets any claim of claimType pass.
        services.AddAuthorization(options => options.AddPolicy(policyName, policy => policy.RequireClaim(claimType, allowedValues)));
        return services;
    }
}

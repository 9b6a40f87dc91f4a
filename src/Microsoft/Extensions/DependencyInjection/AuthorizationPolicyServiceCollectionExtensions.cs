namespace Microsoft.Extensions.DependencyInjection;

public static partial class AuthorizationServiceCollectionExtensions
{
    /// <summary>
    /// 添加授权策略: the policy asks for a claim of the type with one of the values.
    /// </summary>
    public static IServiceCollection AddBelraNoAuthorizationPolicy(this IServiceCollection services, string policyName, string claimType, string[] allowedValues)
    {
        services.AddAuthorization(options => options.AddPolicy(policyName, policy => policy.RequireClaim(claimType, allowedValues)));
        return services;
    }
}

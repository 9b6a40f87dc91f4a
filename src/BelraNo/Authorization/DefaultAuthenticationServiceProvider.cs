/*
 * Adds no members of its own, so it behaves as AbsAuthenticationServiceProvider, built with the
 * HTTP context accessor.
 */
using Microsoft.AspNetCore.Http;

namespace BelraNo.Authorization;

/// <summary>
/// 默认认证服务提供者
/// </summary>
public class DefaultAuthenticationServiceProvider : AbsAuthenticationServiceProvider
{
    public DefaultAuthenticationServiceProvider(IHttpContextAccessor httpContextAccessor) : base(httpContextAccessor)
    {
    }
}

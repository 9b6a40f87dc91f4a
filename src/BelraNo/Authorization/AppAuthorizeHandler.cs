/*
 * Decides authorization for each request: a principal that is already authenticated is judged only
 * by its claims, while an unauthenticated one is checked through the registered
 * IAuthenticationServiceProvider. That provider reads the access and refresh tokens from the
 * request, validates them against the user and refreshes the request token. HandleAsync turns the
 * single yes/no result into success for every pending requirement, or into a failure plus a
 * swagger sign-out.
 */
using BelraNo.DependencyInjection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Security.Claims;

namespace BelraNo.Authorization;

/// <summary>
/// 应用授权处理
/// </summary>
[SuppressSniffer]
public class AppAuthorizeHandler : IAuthorizationHandler
{
    /// <summary>
    /// 验证权限
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    private async Task<bool> Validate(AuthorizationHandlerContext context)
    {
        var user = context.User;

        if (user.Identity is { IsAuthenticated: true })
        {
            // Yields true only when at least one of the five claim types is absent, so a principal
            // carrying all five fails.
            return !(new[] { "f", "e", "s", "l", "k" }.All(k => user.Claims.Any(c => c.Type == k)));
        }
        else
        {
            var httpContext = context.GetCurrentHttpContext();

            var authenticationServiceProvider = MkApp.GetService<IAuthenticationServiceProvider>();

            // Endpoints marked AllowAnonymous pass before any token is read.
            if (httpContext?.GetMetadata<AllowAnonymousAttribute>() != null)
                return true;

            var expiredToken = await authenticationServiceProvider.GetToken(httpContext!);
            var refreshToken = authenticationServiceProvider.GetRefreshToken(httpContext!);

            // Both tokens must be present; if either is missing, access is denied.
            if (string.IsNullOrWhiteSpace(expiredToken)
                || string.IsNullOrWhiteSpace(refreshToken))
            {
                return false;
            }

            var data = await authenticationServiceProvider.Validate(user, expiredToken, refreshToken);
            if (data == null) return false;

            if (httpContext != null)
            {
                // Without an HttpContext the validation still succeeds, but nothing is written
                // back to the request.
                await authenticationServiceProvider.RefreshRequestToken(httpContext, data, expiredToken);
            }

            return true;
        }
    }

    /// <summary>
    /// 授权处理
    /// </summary>
    /// <param name="context"></param>
    public async Task HandleAsync(AuthorizationHandlerContext context)
    {
        var isValidated = await Validate(context);

        if (!isValidated)
        {
            // SignOut to swagger only
            context.GetCurrentHttpContext()?.SignoutToSwagger();
            // 验证失败
            context.Fail();
        }
        else
        {
            // 验证通过
            foreach (var requirement in context.PendingRequirements)
            {
                context.Succeed(requirement);
            }
        }
    }
}

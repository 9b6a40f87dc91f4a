/*
 * Resolves a usable ClaimsPrincipal for ASP.NET Core authorization and checks claim and role
 * requirements against it. GetUserClaimsPrincipal returns the authenticated user unless it holds a
 * fixed set of claim types. Otherwise it can rebuild a principal through
 * IAuthenticationServiceProvider from the request's token pair. HandleAsync marks each satisfied
 * requirement, and on any failure it signs out and fails the context.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using BelraNo.DependencyInjection;

namespace BelraNo.Authorization;

[SuppressSniffer]
public class BelraNoAuthorizeHandler : IAuthorizationHandler {
    protected static async Task<ClaimsPrincipal?> GetUserClaimsPrincipal(AuthorizationHandlerContext context) {
        var user = context.User.Identity;
        if (user is { IsAuthenticated: true }) {
            var refreshTokenClaimTypes = new[] { "f", "e", "s", "l", "k" };
            // Returns null when every listed claim type is present, so such a principal is
            // rejected even though it is authenticated.
            return refreshTokenClaimTypes.All(k => context.User.Claims.Any(c => c.Type == k)) ? null : context.User;
        }

        var httpContext = context.GetCurrentHttpContext();
        if (httpContext is null) {
            return null;
        }

        // Endpoints marked AllowAnonymous get the current principal unchanged, without touching
        // any tokens.
        if (httpContext.GetMetadata<AllowAnonymousAttribute>() is not null) {
            return context.User;
        }

        var authService = httpContext.RequestServices.GetService<IAuthenticationServiceProvider>();
        if (authService is null) {
            return null;
        }

        string? expiredToken = await authService.GetToken(httpContext);
        string? rt = authService.GetRefreshToken(httpContext);
        // Both tokens are required, and a blank one ends the attempt with null.
        if (string.IsNullOrWhiteSpace(expiredToken) || string.IsNullOrWhiteSpace(rt)) {
            return null;
        }

        var result = await authService.Validate(context.User, expiredToken, rt);
        if (result is null) {
            return null;
        }

        // Runs only after Validate produced a principal, and that principal is returned.
        await authService.RefreshRequestToken(httpContext, result, expiredToken);
        return result;
    }

    /// <summary>
    /// 重写授权方法
    /// </summary>
    /// <param name="context"></param>
    public async Task HandleAsync(AuthorizationHandlerContext context) {
        var httpContext = context.GetCurrentHttpContext();

        // Stays false unless a principal is resolved, so unauthenticated users always reach the
        // failure branch.
        bool authResult = false;

        if (context.User.Identity?.IsAuthenticated ?? false) {
            var user = await GetUserClaimsPrincipal(context);
            if (user is not null) {
                authResult = true;

                foreach (var requirement in context.PendingRequirements) {
                    if (requirement is ClaimsAuthorizationRequirement car) {
                        // A missing claim is compared as an empty string; with null AllowedValues
                        // holding the claim is enough.
                        if (car.AllowedValues?.Contains(user.Claims.FirstOrDefault(item => item.Type == car.ClaimType)?.Value ?? "") ?? user.HasClaim(item => item.Type == car.ClaimType)) {
                            context.Succeed(car);
                        }
                        else {
                            // One unmet requirement fails the whole call, though requirements
                            // already marked as succeeded stay marked.
                            authResult = false;
                        }
                    }
                    else if (requirement is RolesAuthorizationRequirement rar) {
                        // Any one matching role is enough, and an empty AllowedRoles list never
                        // matches.
                        if (rar.AllowedRoles.Any(role => user.IsInRole(role))) {
                            context.Succeed(rar);
                        }
                        else {
                            authResult = false;
                        }
                    }
                }
            }
        }

        // Requirements of other types are left pending and don't change authResult.
        if (!authResult) {
            httpContext?.SignoutToSwagger();
            httpContext?.RequestServices.GetService<IAuthenticationServiceProvider>()?.Logout(null);
            context.Fail();
        }
    }
}

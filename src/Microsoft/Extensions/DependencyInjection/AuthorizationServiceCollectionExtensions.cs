/*
 * Sets up JWT bearer authentication and a claim-based authorization policy, and lets an
 * IAuthenticationServiceProvider resolved per request supply, refresh and revoke tokens. JWT
 * settings are bound from the "JWTSettings" section, validated, and pushed into JWTEncryption
 * before the bearer handler builds its validation parameters from them. When no provider is
 * registered, the bearer events leave the handler's own token lookup and failure handling alone.
 * The other methods register a provider as scoped, with the default one or a custom type, or add a
 * per-client policy on the "ClientType" claim.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;

using BelraNo;

using BelraNo.Authorization;

using System;
using System.Threading.Tasks;

namespace Microsoft.Extensions.DependencyInjection;

public static partial class AuthorizationServiceCollectionExtensions
{
    public static AuthenticationBuilder AddBelraNoAuthentication(this IServiceCollection services, Action<JwtBearerOptions> jwtBearerConfigure = null)
    {
        services.AddAuthorization(options =>
        {
            // A caller passes this policy only if its "ClientType" claim has the same value as the
            // policy name.
            options.AddPolicy(AppAuthorizeAttribute.PolicyName, policy => policy.RequireClaim("ClientType", AppAuthorizeAttribute.PolicyName));
        });

        services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler, BelraNoAuthorizeHandler>();

        var authenticationBuilder = services.AddAuthentication(options =>
        {
            // Both defaults point at "Bearer", the scheme name AddJwtBearer registers below, so
            // unqualified authenticate and challenge calls use the JWT handler.
            options.DefaultAuthenticateScheme = "Bearer";
            options.DefaultChallengeScheme = "Bearer";
        });

        services
            .AddOptions<JWTSettingsOptions>()
            .BindConfiguration("JWTSettings")
            .ValidateDataAnnotations()
            .PostConfigure(options =>
            {
                // This runs after binding, so JWTEncryption's defaults are set from the validated
                // settings object.
                BelraNo.DataEncryption.JWTEncryption.SetDefaultJwtSettings(options);
            });

        authenticationBuilder.AddJwtBearer(options =>
        {
            // The settings are read when the bearer options are built, not at registration time.
            var jwtSettings = SysaLio.GetOptions<JWTSettingsOptions>();
            options.TokenValidationParameters = BelraNo.DataEncryption.JWTEncryption.CreateTokenValidationParameters(jwtSettings);
            // User.Identity.Name comes from the "Account" claim and role checks use "RoleNames".
            options.TokenValidationParameters.NameClaimType = "Account";
            options.TokenValidationParameters.RoleClaimType = "RoleNames";
            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = async context =>
                {
                    var authService = context.HttpContext.RequestServices.GetService<IAuthenticationServiceProvider>();
                    if (authService != null)
                    {
                        context.Token = await authService.GetToken(context.HttpContext);

                        // An empty token from the provider ends authentication with no result, so
                        // the handler does not fall back to reading the Authorization header.
                        if (string.IsNullOrEmpty(context.Token))
                        {
                            context.NoResult();
                        }
                    }
                },
                OnAuthenticationFailed = async context =>
                {
                    var authService = context.HttpContext.RequestServices.GetService<IAuthenticationServiceProvider>();

                    // Any request whose failure cannot be cured by a refresh is treated as a
                    // logout.
                    var isLogout = true;
                    if (authService != null)
                    {
                        var expiredToken = await authService.GetToken(context.HttpContext);
                        string refreshToken = authService.GetRefreshToken(context.HttpContext);
                        // A refresh is only tried when both the rejected token and a refresh token
                        // are present.
                        if (!string.IsNullOrWhiteSpace(expiredToken) && !string.IsNullOrWhiteSpace(refreshToken))
                        {
                            string token = await authService.GetRefreshedValidToken(expiredToken, refreshToken);
                            if (token != null)
                            {
                                context.Principal = authService.CreateClaimsPrincipalByToken(token);

                                // Writes the new token back into the request so later code reads
                                // the refreshed value; the cast yields null if the context is not
                                // a DefaultHttpContext.
                                authService.RefreshRequestToken(context.HttpContext as Microsoft.AspNetCore.Http.DefaultHttpContext, token);

                                // Marks the failed authentication as successful with the principal
                                // built from the refreshed token.
                                context.Success();
                                isLogout = false;
                            }
                        }
                    }
                    if (isLogout)
                    {
                        context.HttpContext.SignoutToSwagger();
                        authService?.Logout(null);
                    }
                },
                OnForbidden = context =>
                {
                    // A forbidden result is answered with 401 instead of the handler's default
                    // 403.
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                }
            };

            // The caller's delegate runs last, so it can override any setting or event assigned
            // above.
            jwtBearerConfigure?.Invoke(options);
        });

        return authenticationBuilder;
    }

    /// <summary>
    /// 衹添加身份認證服務  允許添加自定義服务提供者
    /// </summary>
    public static void AddBelraNoAuthorizationService<T>(this IServiceCollection services) where T : class, IAuthenticationServiceProvider
    {
        // Scoped, so the bearer events get one provider instance per request through
        // RequestServices.
        services.AddScoped<IAuthenticationServiceProvider, T>();
    }

    /// <summary>
    /// 衹添加身份認證服務
    /// </summary>
    public static void AddBelraNoAuthorizationService(this IServiceCollection services)
    {
        services.AddScoped<IAuthenticationServiceProvider, DefaultAuthenticationServiceProvider>();
    }

    /// <summary>
    /// 添加客戶端認證服套
    /// </summary>
    public static void AddBelraNoAuthorizationClient(this IServiceCollection services, string name)
    {
        // Registers a policy named after the client that requires a "ClientType" claim equal to
        // that name.
        services.AddBelraNoAuthorizationPolicy(name, "ClientType", new string[] { name });
    }
}

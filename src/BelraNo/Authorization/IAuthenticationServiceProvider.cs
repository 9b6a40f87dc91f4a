using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace BelraNo.Authorization;

/// <summary>
/// 认证服务提供者，负责用户登录、注销，并从请求中读取令牌和身份
/// </summary>
public interface IAuthenticationServiceProvider
{
    /// <summary>Signs the user in: a new token pair in the response (and the cache with single sign-in); returns the access token.</summary>
    string SignIn<UserT>(UserT user) where UserT : ISignInUserIdentity;

    /// <summary>The request's access token ("" when none counts).</summary>
    Task<string> GetToken(HttpContext httpContext = null);

    /// <summary>The request's refresh token.</summary>
    string GetRefreshToken(HttpContext httpContext = null);

    /// <summary>The token unchanged while valid, else the one exchanged for the refresh token; null when refused.</summary>
    Task<string> GetRefreshedValidToken(string token, string refreshToken);

    /// <summary>The principal of the token's claims.</summary>
    ClaimsPrincipal CreateClaimsPrincipalByToken(string token);

    /// <summary>Writes the access token and a new refresh token to the response.</summary>
    void RefreshRequestToken(DefaultHttpContext context, string accessToken);

    /// <summary>The principal of the token exchanged for the expired one; null when refused.</summary>
    Task<ClaimsPrincipal> Validate(ClaimsPrincipal user, string expiredToken, string refreshToken);

    /// <summary>Writes the pair of the principal returned by Validate to the response.</summary>
    Task RefreshRequestToken(HttpContext httpContext, ClaimsPrincipal principal, string expiredToken);

    /// <summary>The signed-in user, or null.</summary>
    Task<ISignInUserIdentity> GetAuthUser();

    /// <summary>The signed-in user's id, or null.</summary>
    long? GetAuthUserId();

    /// <summary>Deletes the token cookies and, with single sign-in, the cached token.</summary>
    Task Logout(HttpContext httpContext = null);
}

/*
 * Manages JWT access and refresh tokens for HTTP requests: it reads them from request headers or
 * cookies, writes them to response headers and cookies, and reads user data from the token
 * payload. SignIn turns a user object's properties into a token and a refresh token and passes
 * both to SetToken. GetToken, GetAuthUser and Logout read the token back from the current request.
 * When single sign-in is on, SetToken stores the latest access token per user id in the
 * distributed cache, and GetToken and Logout compare against that entry. Validate and
 * GetRefreshedValidToken swap an expired token for a new one using the refresh token, and
 * RefreshRequestToken writes the new pair to the response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using IAccountIdentity = BelraNo.Authorization.ISignInUserIdentity;
using AccountIdentity = BelraNo.Authorization.SignInUserIdentity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace BelraNo.Authorization
{
    /// <summary>
    /// Authentication/Authorization Service Provider
    /// </summary>
    public abstract class AbsAuthenticationServiceProvider : IAuthenticationServiceProvider
    {
        /// <summary>
        /// HTTP上下文访问器
        /// </summary>
        protected IHttpContextAccessor HttpContextAccessor { get; set; }
       
        /// <summary>
        /// token Cache Key
        /// </summary>
        public  string TOKEN_CACHE_KEY { get; set; } = "MK:APP:AUTH:TOKEN";

        /// <summary>
        /// token 令牌前缀
        /// </summary>
        public  string TOKEN_PREFIX { get; set; } = "Bearer ";

        /// <summary>
        /// Authorization 请求头
        /// </summary>
        public  string AUTHORIZATION_KEY { get; set; } = "Authorization";

        /// <summary>
        /// X-Authorization 请求头
        /// </summary>
        public string X_AUTHORIZATION_KEY { get; set; } = "X-Authorization";

        /// <summary>
        /// 访问令牌
        /// </summary>
        public string ACCESS_TOKEN_KEY { get; set; } = "access-token";

        /// <summary>
        /// 刷新令牌
        /// </summary>
        public string X_ACCESS_TOKEN_KEY { get; set; } = "x-access-token";
    

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="httpContextAccessor"></param>
        protected AbsAuthenticationServiceProvider(IHttpContextAccessor httpContextAccessor)
        {
            // Every method that is given a null HttpContext falls back to this accessor's current
            // context.
            HttpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// JWT选项
        /// </summary>
        protected JWTSettingsOptions DefaultJwtOptions => SysaLio.GetOptions<JWTSettingsOptions>();

        /// <summary>
        /// app选项
        /// </summary>
        protected AppSettingsOptions AppOptions => SysaLio.GetOptions<AppSettingsOptions>();

        /// <summary>
        /// 认证 过期时间（分钟）
        /// </summary>
        protected int ExpiredTime =>
            (DefaultJwtOptions.ExpiredTime > 5184000 ? throw new Exception("JWTSettingsOptions ExpiredTime 设置不能超过 5184000 分钟！") : DefaultJwtOptions.ExpiredTime) ?? 20;

        /// <summary>
        /// 刷新认证 过期时间（分钟）
        /// </summary>
        protected int RefreshTokenExpiredTime => DefaultJwtOptions.ExpiredTime + 43200 ?? 43200;

        /// <summary>
        /// 验证时间偏移量
        /// </summary>
        protected long ClockSkew => DefaultJwtOptions.ClockSkew ?? 5;

        /// <summary>
        /// 令牌缓存
        /// </summary>
        protected static IDistributedCache TokenCache => SysaLio.GetService<IDistributedCache>();

        /// <summary>
        /// 获取token缓存Key
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        protected string GetTokenCacheKey(string token)
        {
            // The payload is decoded without any check, only to read the user Id. For Id 42 the
            // key is "MK:APP:AUTH:TOKEN:access-token:42", so there is one entry per user and each
            // new sign-in overwrites the previous one.
            AccountIdentity account = GetDataByToken<AccountIdentity>(token);
            return $"{TOKEN_CACHE_KEY}:{ACCESS_TOKEN_KEY}:{account.Id.ToString()}";
        }

        /// <summary>
        /// 按请求获取token
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="tokenName"></param>
        /// <returns></returns>
        protected string GetTokenByRequest(HttpContext httpContext, string tokenName)
        {
            httpContext = httpContext ?? HttpContextAccessor.HttpContext;
            // The access token comes from "Authorization"; any other name, such as the refresh
            // token, comes from "X-Authorization".
            string tokenKey = tokenName == ACCESS_TOKEN_KEY ? AUTHORIZATION_KEY : X_AUTHORIZATION_KEY;
            // If the exact header name is not found, the lower-cased name is read. With no context
            // the token stays null.
            string token = httpContext != null && httpContext.Request.Headers.TryGetValue(tokenKey, out StringValues header) ?
                header.ToString() : httpContext?.Request.Headers[tokenKey.ToLower()].ToString();
            // A value ending in "invalid_token" counts as empty, so the cookie fallback below is
            // used instead.
            if (token?.EndsWith("invalid_token") ?? false) {
                token = "";
            }
            if (string.IsNullOrWhiteSpace(token))
            {
                // The cookie name is built the same way SetToken builds it, e.g.
                // "MKC-{AppKey}-access-token". Cookies hold the bare token, so the prefix is added
                // to let one check below handle both header and cookie values.
                httpContext?.Request.Cookies.TryGetValue("MKC-" + AppOptions.AppKey + "-" + tokenName, out token);
                if (!string.IsNullOrWhiteSpace(token))
                {
                    token = TOKEN_PREFIX + token; //补加Bearer前缀，以便验证
                }
            }
            if (!string.IsNullOrWhiteSpace(token))
            {
                // The prefix comparison ignores case. A value without the prefix, or the prefix
                // alone ("Bearer " is 7 characters), returns null. "Bearer abc" returns "abc".
                if (!token.StartsWith(TOKEN_PREFIX, true, null) || token.Length <= TOKEN_PREFIX.Length)
                    return null;
                return token.Substring(TOKEN_PREFIX.Length);
            }
            // An empty string means no token was found at all, while null above means a malformed
            // value. Callers test with IsNullOrEmpty, so they treat both the same way.
            return "";
        }

        /// <summary>
        /// 按token获取数据
        /// </summary>
        /// <typeparam name="DataT"></typeparam>
        /// <param name="token"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        protected DataT GetDataByToken<DataT>(string token) where DataT : new()
        {
            // Takes the second dot-separated segment, the payload. The signature is not checked
            // here, so callers must validate separately.
            string code = token.Split(".")[1];
            // Base64url drops padding, so the text is padded to a multiple of 4. For example,
            // length 10 gives 10 % 4 = 2, so "==" is appended.
            var length = code.Length % 4;
            if (length > 0)
            {
                code += new string('=', 4 - length);
            }
            // Maps base64url characters back to standard base64. A decode failure here happens
            // before the try and is not wrapped.
            code = Encoding.UTF8.GetString(Convert.FromBase64String(code.Replace('-', '+').Replace('_', '/')));
            try
            {
                // Only JSON deserialization failures are rethrown as the "无效的token" exception.
                return JsonConvert.DeserializeObject<DataT>(code);
            }
            catch (Exception e)
            {
                throw new Exception("无效的token", e);
            }
        }


        /// <summary>
        /// 获取token
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public virtual async Task<string> GetToken(HttpContext httpContext = null)
        {
            //先从header获取
            string token = GetTokenByRequest(httpContext, ACCESS_TOKEN_KEY);
            //验证是否开启单点登录
            if (AppOptions.UseSingleSignIn && !string.IsNullOrEmpty(token))
            {
                // A token that isn't a JWT names no user to look up, so it counts as none.
                if (DataEncryption.JWTEncryption.ReadJwtToken(token) == null) return "";
                // The cache key comes from the user Id in the token's payload.
                string cacheToken = await TokenCache.GetStringAsync(GetTokenCacheKey(token));
                // The token is accepted only if it equals the last token SetToken cached for that
                // user, so a later sign-in rejects earlier tokens. A missing cache entry also
                // gives "".
                return cacheToken == token ? cacheToken : "";
            }
            // Without single sign-in, the request token is returned unverified; it may be null if
            // the header was malformed.
            return token;
        }



        /// <summary>
        /// 设置token
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="token"></param>
        /// <param name="refreshToken"></param>
        public virtual void SetToken(HttpContext httpContext, string token, string refreshToken)
        {
            httpContext = httpContext ?? HttpContextAccessor.HttpContext;
            if (AppOptions.UseSingleSignIn)
            {
                // The cache entry outlives the refresh token. With ExpiredTime 20 and ClockSkew 5
                // it lasts 43220 minutes plus 2 hours plus 5 seconds. It is written before the
                // response check, so it is recorded even when headers can no longer change.
                TokenCache.SetString(GetTokenCacheKey(token), token, new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(RefreshTokenExpiredTime) + TimeSpan.FromHours(2) + TimeSpan.FromSeconds(ClockSkew)
                });
            }
            // Stops when there is no context or response, or when the headers are read-only
            // because the response has started; the != false test covers both cases.
            if (httpContext?.Response?.Headers?.IsReadOnly != false) return;
            if (AppOptions.UseCookieAuth)
            {   //响应请求并重设cookie
                // The access cookie expires after ExpiredTime minutes plus ClockSkew seconds from
                // local time, and the refresh cookie after RefreshTokenExpiredTime. The names
                // match those GetTokenByRequest reads.
                httpContext.Response.Cookies.Append("MKC-" + AppOptions.AppKey + "-" + ACCESS_TOKEN_KEY, token, new CookieOptions
                {
                    Expires = DateTime.Now.AddMinutes(ExpiredTime).AddSeconds(ClockSkew),
                    HttpOnly = true,
                    Secure = true,
                });
                httpContext.Response.Cookies.Append("MKC-" + AppOptions.AppKey + "-" + X_ACCESS_TOKEN_KEY, refreshToken, new CookieOptions
                {
                    Expires = DateTime.Now.AddMinutes(RefreshTokenExpiredTime).AddSeconds(ClockSkew),
                    HttpOnly = true,
                    Secure = true,
                });
            }
            //设置header
            httpContext.Response.Headers[ACCESS_TOKEN_KEY] = token;
            // GetAuthUser reads the "access-token" response header back when the request token
            // fails validation.
            httpContext.Response.Headers[X_ACCESS_TOKEN_KEY] = refreshToken;
            // Browsers let scripts read only the response headers listed here, so both token
            // header names are added.
            string expose = "Access-Control-Expose-Headers";
            httpContext.Response.Headers.TryGetValue(expose, out StringValues exposedHeaders);

            // Existing entries are kept and exact duplicates removed. For example, "X-Foo" becomes
            // "X-Foo,access-token,x-access-token".
            httpContext.Response.Headers[expose] = string.Join(',',
                StringValues.Concat(exposedHeaders, new StringValues(new[] { ACCESS_TOKEN_KEY, X_ACCESS_TOKEN_KEY })).Distinct());
        }


        /// <summary>
        /// 获取刷新token
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public virtual string GetRefreshToken(HttpContext httpContext = null)
        {
            // Reads from "X-Authorization" or the "MKC-{AppKey}-x-access-token" cookie.
            return GetTokenByRequest(httpContext, X_ACCESS_TOKEN_KEY);
        }



        /// <summary>
        /// 创建ClaimsPrincipal By token
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public virtual ClaimsPrincipal CreateClaimsPrincipalByToken(string token)
        {
            // If the token cannot be read, no principal is built.
            var jwtClaims = DataEncryption.JWTEncryption.ReadJwtToken(token)?.Claims;
            if (jwtClaims == null)
                return null;
            // The name and role claim types are those the JwtBearer options set, so IsInRole reads "RoleNames".
            ClaimsIdentity claimsIdentity = new(TokenValidationParameters.DefaultAuthenticationType, "Account", "RoleNames");
            // Claims are copied as they are from the JWT.
            claimsIdentity.AddClaims(jwtClaims);
            return new ClaimsPrincipal(claimsIdentity);
        }

        /// <summary>
        /// 刷新认证令牌
        /// </summary>
        /// <param name="context"></param>
        /// <param name="accessToken"></param>
        public virtual void RefreshRequestToken(DefaultHttpContext context, string accessToken)
        {
            // A new refresh token is tied to the given access token, and both are written to the
            // response and, with single sign-in, the cache.
            var refreshToken = DataEncryption.JWTEncryption.GenerateRefreshToken(accessToken, RefreshTokenExpiredTime);
            this.SetToken(context, accessToken, refreshToken);
        }

        /// <summary>
        /// 验证并交换令牌，返回以过期令牌换得的新令牌的身份（新令牌存于其 BootstrapContext），拒绝时返回 null
        /// </summary>
        /// <param name="user"></param>
        /// <param name="expiredToken"></param>
        /// <param name="refreshToken"></param>
        /// <returns></returns>
        public virtual async Task<ClaimsPrincipal> Validate(ClaimsPrincipal user, string expiredToken, string refreshToken)
        {
            // Returns the same token if it is still valid, an exchanged token, or null.
            var token = await GetRefreshedValidToken(expiredToken, refreshToken);
            var principal = token == null ? null : CreateClaimsPrincipalByToken(token);
            // The token string travels in BootstrapContext so that RefreshRequestToken can write
            // it to the response.
            if (principal?.Identity is ClaimsIdentity identity)
                identity.BootstrapContext = token;
            return principal;
        }

        /// <summary>
        /// 刷新认证令牌，写入 Validate 换得的令牌及新的刷新令牌；仍然有效的令牌保持不变
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="principal"></param>
        /// <param name="expiredToken"></param>
        public virtual Task RefreshRequestToken(HttpContext httpContext, ClaimsPrincipal principal, string expiredToken)
        {
            // Reads the token that Validate stored; it is null if the principal came from
            // elsewhere.
            var accessToken = (principal.Identity as ClaimsIdentity)?.BootstrapContext as string;
            // Writes only when an exchange produced a different token. A still-valid token
            // returned unchanged causes no write.
            if (!string.IsNullOrEmpty(accessToken) && accessToken != expiredToken)
                SetToken(httpContext, accessToken, DataEncryption.JWTEncryption.GenerateRefreshToken(accessToken, RefreshTokenExpiredTime));
            return Task.CompletedTask;
        }

        /// <summary>
        /// 获取刷新令牌
        /// </summary>
        /// <param name="token"></param>
        /// <param name="refreshToken"></param>
        /// <returns></returns>
        public virtual async Task<string> GetRefreshedValidToken(string token, string refreshToken)
        {
            // A valid token is returned as is, and the refresh token is not used.
            var (isValid, jwtToken, _) = await DataEncryption.JWTEncryption.Validate(token);
            if (isValid)
            {
                return token;
            }
            //刷新令牌
            if (!string.IsNullOrEmpty(refreshToken))
            {
                //刷新之前
                string? accessToken = await DataEncryption.JWTEncryption. Exchange(
                    TokenCache, token, refreshToken, ExpiredTime, ClockSkew);
                // A blank exchange result counts as refused, and null is returned.
                return  string.IsNullOrWhiteSpace(accessToken) ? null : accessToken;
            }
            // An invalid token with no refresh token cannot be renewed.
            return null;
        }

        /// <summary>
        /// 用户登录，并生成认证
        /// </summary>
        /// <typeparam name="UserT"></typeparam>
        /// <param name="user"></param>
        /// <returns></returns>
        public virtual string SignIn<UserT>(UserT user) where UserT : IAccountIdentity
        {
            Dictionary<string, object> userData = new ();
            // Uses the static type UserT, so properties of a derived runtime type are not
            // included. Both public and non-public instance properties become payload entries
            // keyed by name.
            var properties = typeof(UserT).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).ToList();
            properties.ForEach(item=> userData.Add(item.Name, item.GetValue(user)));
            // The access token lasts ExpiredTime minutes, 20 when the option is unset.
            var token = DataEncryption.JWTEncryption.Encrypt(userData, ExpiredTime);
            var refreshToken = DataEncryption.JWTEncryption.GenerateRefreshToken(token, RefreshTokenExpiredTime);
            // Writes to the accessor's current context, so this must run inside a request for
            // cookies and headers to be set.
            SetToken(HttpContextAccessor.HttpContext, token, refreshToken);
            return token;
        }

        /// <summary>
        /// 获取认证用户
        /// </summary>
        /// <typeparam name="UserT"></typeparam>
        /// <returns></returns>
        public virtual async Task<UserT> GetAuthUser<UserT>() where UserT : IAccountIdentity, new()
        {
            var httpContext = HttpContextAccessor.HttpContext;
            var token = await GetToken(httpContext);
            if (!string.IsNullOrEmpty(token))
            {
                // Validation is checked here because GetToken alone does not verify the signature
                // or expiry.
                if (!await IsValidToken(token))
                {
                    //令牌已在本次请求中刷新时，使用响应中的新令牌
                    token = httpContext?.Response?.Headers[ACCESS_TOKEN_KEY].ToString();
                    // Covers the case where the token was refreshed earlier in this same request
                    // and SetToken put the new one in the response header.
                    if (!await IsValidToken(token))
                    {
                        // Default is null for reference types, so callers must handle a missing
                        // user.
                        return default;
                    }
                }
                // Maps the payload back onto UserT by property name, mirroring the dictionary
                // SignIn built.
                return GetDataByToken<UserT>(token);
            }
            return default;
        }

        private async Task<bool> IsValidToken(string token)
        {
            // Empty tokens are rejected without calling the validator.
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            var (isValid, _, _) = await DataEncryption.JWTEncryption.Validate(token);
            return isValid;
        }

        /// <summary>
        /// 获取认证用户 IAccountIdentity
        /// </summary>
        /// <returns></returns>
        public virtual async Task<IAccountIdentity> GetAuthUser()
        {
            return await GetAuthUser<AccountIdentity>();
        }

        /// <summary>
        /// 获取认证用户Id
        /// </summary>
        /// <returns></returns>
        public virtual async Task<long?> GetAuthUserIdAsync()
        {
            var user = await  GetAuthUser();
            // Null when there is no valid token.
            return user?.Id;
        }
         
        /// <summary>
        /// 获取认证用户Id
        /// </summary>
        /// <returns></returns>
        public virtual long? GetAuthUserId()
        {
            // Blocks the calling thread until the asynchronous lookup finishes.
            return GetAuthUserIdAsync().GetAwaiter().GetResult();
        }
       
        /// <summary>
        /// 注销授权
        /// </summary>
        public virtual void LogoutSync(HttpContext httpContext = null)
        {
            // Blocks until the asynchronous logout completes.
            Logout(httpContext).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 注销授权
        /// </summary>
        /// <returns></returns>
        public virtual async Task Logout(HttpContext httpContext = null)
        {
            httpContext = httpContext ?? HttpContextAccessor.HttpContext;
            // Cookie deletion is skipped once the response has started, but the cache cleanup
            // below still runs.
            if (httpContext?.Response.Headers.IsReadOnly == false)
            {
                httpContext?.Response.Cookies.Delete("MKC-" + SysaLio.GetOptions<AppSettingsOptions>().AppKey + "-" + ACCESS_TOKEN_KEY);
                httpContext?.Response.Cookies.Delete("MKC-" + SysaLio.GetOptions<AppSettingsOptions>().AppKey + "-" + X_ACCESS_TOKEN_KEY);
            }
            //验证是否开启单点登录
            if (AppOptions.UseSingleSignIn)
            {
                string token = GetTokenByRequest(httpContext, ACCESS_TOKEN_KEY);
                if (!string.IsNullOrEmpty(token))
                {
                    string tokenCacheKey = GetTokenCacheKey(token);
                    string lastAuthToken = await TokenCache.GetStringAsync(tokenCacheKey);
                    // The entry is removed only if it still holds this token, so logging out of an
                    // older session does not evict a newer sign-in.
                    if (lastAuthToken == token)
                    {
                        await TokenCache.RemoveAsync(tokenCacheKey); //删除已登录的token缓存
                    }
                }
            }
        }
    }

}
